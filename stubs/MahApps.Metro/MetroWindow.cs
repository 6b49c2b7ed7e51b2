// Stand-in for the MahApps.Metro package (not served here): the MetroWindow root of MainWindow,
// Camera and BarCodeCamera (a plain Window; only Window members are used), TreeHelper.FindChild
// and GetChildObjects, and the XAML namespace MainWindow.xaml maps to MahApps.Metro.Controls.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public static class TreeHelper
    {
        /// <summary>
        /// Depth-first search of the visual tree below parent for the first T; with a non-empty
        /// childName only a FrameworkElement of that Name matches. Null when none is found.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
                return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                    return match;
                var found = FindChild<T>(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The direct children: logical ones of a FrameworkElement or ContentElement, visual ones of
        /// any other element.
        /// </summary>
        public static IEnumerable<DependencyObject> GetChildObjects(this DependencyObject parent)
        {
            if (parent is FrameworkElement or FrameworkContentElement)
                return LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>();
            if (parent is not Visual)
                return [];
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent)).Select(i => VisualTreeHelper.GetChild(parent, i));
        }
    }
}

// Imported by WpfWebView.Initialization.cs and the ResponseViewModel/TeamTaskViewModel files; nothing in them is used.
namespace MahApps.Metro.Controls.Dialogs { internal static class NamespaceMarker { } }
namespace MahApps.Metro.IconPacks { internal static class NamespaceMarker { } }
