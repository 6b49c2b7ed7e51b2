using System.Collections.ObjectModel;

namespace TelvoLia.SDK.UI.Controls.HwndExtension.Host
{
    /// <summary>
    /// The hosted native windows an IHwndHostManager coordinates.
    /// </summary>
    public class HwndHostGroup : Collection<IHwndHolder>
    {
    }
}
