using System.Windows;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// Base of the placeholder controls: ViewWidth is the width their content may use, set by the
    /// derived control and bound by its items.
    /// </summary>
    public class PlaceholderControl : UserControl
    {
        public static readonly DependencyProperty ViewWidthProperty =
            DependencyProperty.Register(nameof(ViewWidth), typeof(double), typeof(PlaceholderControl), new PropertyMetadata(0d));

        public double ViewWidth
        {
            get => (double)GetValue(ViewWidthProperty);
            set => SetValue(ViewWidthProperty, value);
        }
    }
}
