/*
 * Contract for collapsing, freezing the bounds of, and expanding an hwnd, with its latest and
 * frozen bounds exposed.
 */
using System.Windows;

namespace TelvoLia.SDK.UI.Controls.HwndExtension.Host
{
    public interface IHwndHolder
    {
        void CollapseHwnd(bool freezeBounds = false);

        void FreezeHwndBounds();

        void ExpandHwnd();

        Rect LatestHwndBounds { get; }

        Rect FreezedHwndBounds { get; }
    }
}
