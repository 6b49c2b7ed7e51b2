/*
 * Two 32-bit integer coordinates, laid out in Win32 POINT field order.
 */
namespace TelvoLia.SDK.UI.Controls.HwndExtension.Utils
{
    public struct POINT
    {
        public int X;
        public int Y;
    }
}
