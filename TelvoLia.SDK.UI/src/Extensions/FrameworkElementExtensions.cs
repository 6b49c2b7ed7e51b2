/*
 * Picks out the visible direct visual children of a container whose bounds, mapped into the
 * container's coordinates, overlap a given rectangle, and returns those that are of type T.
 * Children walks the visual tree one level deep, and GetCorrectFrameworkElementRect converts each
 * child's layout size into a rectangle in container space for the overlap test.
 */
using LanguageExt;
using System.Windows;
using System.Windows.Media;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class FrameworkElementExtensions
    {
        public static IEnumerable<T> GetChildControlsInRect<T>(this FrameworkElement container, Rect rect)
        {
            // Null entries from Children are dropped here, and so are collapsed or hidden
            // children. Each remaining child becomes a one-item or empty sequence, and Bind
            // flattens these into the result.
            return container.Children<FrameworkElement>()
               .Filter(a => null != a && a.Visibility == Visibility.Visible)
               .Map(descendant => GetCorrectFrameworkElementRect<T>(container, descendant)
                   .IntersectsWith(rect) && descendant is T match ? new[] { match } : Enumerable.Empty<T>()) // Apply intersect test
               .Bind(a => a);
        }
        static IEnumerable<FrameworkElement> Children<T>(this FrameworkElement container)
        {
            // Only direct children are visited, not deeper descendants. A child that is not a
            // FrameworkElement comes out as null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(container); i++)
            {
                yield return VisualTreeHelper.GetChild(container, i) as FrameworkElement;
            }
        }
        static Rect GetCorrectFrameworkElementRect<T>(FrameworkElement container, FrameworkElement child)
        {
            GeneralTransform transform = child.TransformToAncestor(container);
            // The rectangle starts at the child's own origin with its ActualWidth and
            // ActualHeight, so a child that has not been laid out yet has zero size.
            Rect result = transform.TransformBounds(new Rect(0, 0, child.ActualWidth, child.ActualHeight));

            return result;
        }
    }
}
