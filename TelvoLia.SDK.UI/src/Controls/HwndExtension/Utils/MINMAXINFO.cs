// ReSharper disable UnassignedField.Compiler
namespace TelvoLia.SDK.UI.Controls.HwndExtension.Utils
{
    /// <summary>
    /// Field order follows the Win32 MINMAXINFO structure and must stay as is, since structs
    /// marshal sequentially by default.
    /// </summary>
    internal struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
}
