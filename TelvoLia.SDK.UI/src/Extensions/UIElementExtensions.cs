/*
 * Adds WPF helpers to elements: swipe detection through manipulation events, a check for whether
 * the application is shutting down, and scrolling an ItemsControl to a given item.
 */
using MahApps.Metro.Controls;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class UIElementExtensions
    {
        public static void RegisterSwipeHandler(this UIElement uiElement, Action leftSwipeAction, Action rightSwipeAction)
        {
            uiElement.IsManipulationEnabled = true;

            // Each call adds a new handler, so registering twice on one element runs the swipe
            // actions twice.
            uiElement.ManipulationCompleted += (sender, e) =>
            {
                var deltaX = e.TotalManipulation.Translation.X;
                var absDeltaX = Math.Abs(deltaX);

                // A swipe must move more than MinSwipeDelta horizontally and more horizontally
                // than vertically. For example, X = -80 and Y = 20 counts as a left swipe, while X
                // = 40 is ignored.
                if (absDeltaX > MinSwipeDelta
                        && absDeltaX > Math.Abs(e.TotalManipulation.Translation.Y))
                {
                    if (deltaX > 0) rightSwipeAction?.Invoke();
                    else leftSwipeAction?.Invoke();
                }

                // Cancel is called on every completed manipulation, whether or not it was a swipe.
                e.Cancel();
            };
        }
        public static bool IsAppShuttingDown(this UIElement uiElement)
        {
            try
            {
                // This reads the non-public static IsShuttingDown property of Application by
                // reflection.
                var prop = typeof(Application).GetProperty(
                    "IsShuttingDown",
                    BindingFlags.Static | BindingFlags.NonPublic);

                if (System.Windows.Application.Current is null) return true;

                return (bool)prop!.GetValue(System.Windows.Application.Current, null)!;
            }
            catch
            {
                // A missing application, or any failure during reflection, is treated as shutting
                // down.
                return true;
            }
        }

        public static void ScrollItemsControlIntoView(this ItemsControl control, object item)
        {
            if (control.GetChildObjects().Any())
            {
                // This assumes the ScrollViewer is the first child of the control's first visual
                // child. Any other template shape gives null, and nothing scrolls.
                var scrollViewer = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(control, 0), 0) as ScrollViewer;

                if (scrollViewer is not null && control.Items.IndexOf(item) != -1)
                {
                    // The item's index is used directly as the vertical offset, so the fourth item
                    // gives an offset of 3.
                    scrollViewer.ScrollToVerticalOffset(control.Items.IndexOf(item));
                }
            }
        }
        /// <summary>
        /// This is the horizontal distance, in WPF units, that a manipulation must exceed to count
        /// as a swipe.
        /// </summary>
        private const int MinSwipeDelta = 50;
    }
}
