/*
 * Follows Win32 WINDOWPOS field order, with x and y for position and cx and cy for size.
 */
using System;

namespace TelvoLia.SDK.UI.Controls.HwndExtension.Utils
{
    public struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }
}
