/*
 * Visual-tree helpers for WPF elements. DataGridDataCell walks up from an element to the DataGrid
 * cell that contains it, and the two cell tests split on whether that cell is in the first
 * displayed column, which is treated as a selector column. The FindParent overloads search
 * ancestors recursively, and FindChildOpt wraps TreeHelper's result in an Option.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LanguageExt;
using MahApps.Metro.Controls;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class DependencyObjectExtensions
    {
        extension(DependencyObject dependencyObject)
        {
            // True for a cell in any displayed column except the first; false outside a cell or in
            // a header.
            public bool IsDataGridCell
            {
                get
                {
                    return dependencyObject.DataGridDataCell
                        .Match(cell => cell.Column.DisplayIndex != 0, () => false);
                }
            }
        }

        /// <summary>
        /// The first displayed column counts as a selector only when selectionAvailable is true, so
        /// with selection off no cell matches.
        /// </summary>
        public static bool IsDataGridSelectorCell(this DependencyObject dependencyObject, bool selectionAvailable)
        {
            return dependencyObject.DataGridDataCell
                .Match(cell => selectionAvailable && cell.Column.DisplayIndex == 0, () => false);
        }

        extension(DependencyObject dependencyObject)
        {
            public Option<DataGridCell> DataGridDataCell
            {
                get
                {
                    var parent = dependencyObject;

                    // The climb stops at a cell, at a column header, at a non-Visual element such
                    // as a content element, or above the root, so a click inside a header never
                    // resolves to a cell.
                    while (parent != null && !(parent is DataGridCell) && parent is Visual &&
                           !(parent is DataGridColumnHeader))
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }

                    // Any stop other than a DataGridCell makes the cast null, which becomes None.
                    return parent as DataGridCell;
                }
            }
        }

        public static Option<T> FindChildOpt<T>(this DependencyObject dependencyObject, string childName)
            where T : DependencyObject
        {
            var child = TreeHelper.FindChild<T>(dependencyObject, childName);

            return child != null ? Some(child) : None;
        }

        public static T FindParent<T>(this DependencyObject dependencyObject)
            where T : DependencyObject
        {
            // The search starts at the parent, so the element itself is never returned; the result
            // is null once the root is passed.
            return VisualTreeHelper.GetParent(dependencyObject) switch
            {
                null => null,
                T parent => parent,
                DependencyObject grandparent => grandparent.FindParent<T>(),
            };
        }

        public static T FindParent<T>(this DependencyObject dependencyObject, string elementName)
            where T : DependencyObject
        {
            return VisualTreeHelper.GetParent(dependencyObject) switch
            {
                null => null,
                T parent => (parent as IFrameworkInputElement).Name == elementName ? parent : parent.FindParent<T>(elementName),
                DependencyObject grandparent => grandparent.FindParent<T>(elementName),
            };
        }
    }
}
