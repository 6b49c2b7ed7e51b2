/*
 * Hooks the Win32 message loop of the window hosting a visual and passes horizontal mouse-wheel
 * messages to a handler. The visual must already be shown: with no presentation source, or one
 * that is not an HwndSource, no hook is added.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Extensions;

public static class VisualExtensions
{
    public static void RegisterHorizontalScrollHandler(this Visual visual, Action<int> handler)
    {
        PresentationSource.FromVisual(visual)?
            .As<HwndSource>()?
            .AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                switch (msg)
                {
                    case Constants.WM_MOUSEHWHEEL:
                        var scrollDirection = wParam
                            .HIWORD;
                        // The handler receives the HIWORD value of wParam. The hook returns 1 for
                        // this message but leaves handled unset.
                        handler(scrollDirection);
                        return 1;
                    default:
                        // Every other message returns zero and is left for normal processing.
                        return IntPtr.Zero;
                }
            });
    }
}
