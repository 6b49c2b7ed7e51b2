/*
 * Four 32-bit edge coordinates in Win32 RECT order, so width is right minus left.
 */
namespace TelvoLia.SDK.UI.Controls.HwndExtension.Utils
{
    // ReSharper disable UnassignedField.Compiler
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
