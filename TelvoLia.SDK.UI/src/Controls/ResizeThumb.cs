using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// A resize handle of BorderAdorner: the resizer gives the element's new position and size for
    /// a drag delta, the arranger the thumb's rectangle for the adorner's and element's sizes.
    /// </summary>
    public class ResizeThumb : Thumb
    {
        private readonly Func<Point, Size, double, double, (Point position, Size size)> _resizer;
        private readonly Func<double, double, double, double, Rect> _arranger;

        public ResizeThumb(Func<Point, Size, double, double, (Point position, Size size)> resizer,
            Func<double, double, double, double, Rect> arranger)
        {
            _resizer = resizer;
            _arranger = arranger;
        }

        /// <summary>Without a resizer the element keeps its position and size.</summary>
        public (Point position, Size size) CalculateSizeAndPosition(Point position, Size size, double deltaX, double deltaY)
            => _resizer == null ? (position, size) : _resizer(position, size, deltaX, deltaY);

        /// <summary>Without an arranger the thumb sits at the adorner's top-left corner.</summary>
        public Rect CalculateArrangeRect(double width, double height, double desiredWidth, double desiredHeight)
            => _arranger == null ? new Rect(0, 0, Width, Height) : _arranger(width, height, desiredWidth, desiredHeight);
    }
}
