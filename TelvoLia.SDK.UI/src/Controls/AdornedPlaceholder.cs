using System.Windows;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// Marks the place in a layout where a ControlAdorner shows its control; the adorner moves
    /// itself onto it.
    /// </summary>
    public class AdornedPlaceholder : FrameworkElement
    {
    }
}
