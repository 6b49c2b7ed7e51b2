/*
 * Exposes a read-only HwndAdornerGroup to types inside this assembly.
 */
namespace TelvoLia.SDK.UI.Controls.HwndExtension.Adorner
{
    internal interface IHwndAdornerManager
    {
        HwndAdornerGroup AdornerGroup { get; }
    }
}
