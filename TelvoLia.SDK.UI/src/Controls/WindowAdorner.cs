using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// Dims a window's content (half-transparent black over it) while a modal dialog it owns is
    /// open; it also takes the mouse clicks meant for the content.
    /// </summary>
    public class WindowAdorner : Adorner
    {
        private static readonly Brush DimBrush = CreateDimBrush();

        public WindowAdorner(UIElement adornedElement) : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
            => drawingContext.DrawRectangle(DimBrush, null, new Rect(AdornedElement.RenderSize));

        private static Brush CreateDimBrush()
        {
            var brush = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            brush.Freeze();
            return brush;
        }
    }
}
