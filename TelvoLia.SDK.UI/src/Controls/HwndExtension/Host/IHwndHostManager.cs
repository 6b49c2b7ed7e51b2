/*
 * Exposes a read-only HwndHostGroup from any implementing type.
 */
namespace TelvoLia.SDK.UI.Controls.HwndExtension.Host
{
    public interface IHwndHostManager
    {
        HwndHostGroup HwndHostGroup { get; }
    }
}
