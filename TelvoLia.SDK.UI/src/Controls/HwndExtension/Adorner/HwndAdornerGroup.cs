using System.Collections.ObjectModel;

namespace TelvoLia.SDK.UI.Controls.HwndExtension.Adorner
{
    /// <summary>
    /// The adorners an IHwndAdornerManager shows over hosted native windows.
    /// </summary>
    internal class HwndAdornerGroup : Collection<System.Windows.Documents.Adorner>
    {
    }
}
