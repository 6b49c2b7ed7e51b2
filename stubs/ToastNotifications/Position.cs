// Stand-in for the ToastNotifications package (not served here): where the Notifier puts its
// notifications. 012's MainWindowPositionProvider (main window, corner, x and y offsets) is an
// IPositionProvider; WindowPositionProvider does that placement for any window.
using System.Windows;

namespace ToastNotifications.Position
{
    public enum Corner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    public interface IPositionProvider
    {
        /// <summary>The window the notifications belong to; null for the whole screen.</summary>
        Window ParentWindow { get; }

        /// <summary>The screen position (device-independent units) of a notification area's top-left corner.</summary>
        Point GetPosition(double width, double height);
    }

    /// <summary>Puts the notification area in a corner of the window's client area, offsetX and offsetY in from its edges.</summary>
    public class WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY) : IPositionProvider
    {
        public Window ParentWindow { get; } = parentWindow;

        public Point GetPosition(double width, double height)
        {
            var area = SystemParameters.WorkArea;
            if (ParentWindow?.Content is FrameworkElement content && PresentationSource.FromVisual(content) is { } source)
                area = new Rect(source.CompositionTarget.TransformFromDevice.Transform(content.PointToScreen(new Point())),
                    new Size(content.ActualWidth, content.ActualHeight));
            var left = corner is Corner.TopLeft or Corner.BottomLeft;
            var top = corner is Corner.TopLeft or Corner.TopRight;
            return new Point(left ? area.Left + offsetX : area.Right - offsetX - width,
                top ? area.Top + offsetY : area.Bottom - offsetY - height);
        }
    }
}
