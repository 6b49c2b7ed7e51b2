/*
 * Dims the owner of a window to half opacity and restores it to full; a null window or one without
 * an owner is left alone.
 */
using System.Reflection;
using System.Windows;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class WindowExtensions
    {
        public static void DisableWindow(this Window window)
        {
            if (window == null || window.Owner == null)
                return;
            window.Owner.Opacity = 0.5;
        }

        public static void EnableWindow(this Window window)
        {
            if (window == null || window.Owner == null)
                return;
            window.Owner.Opacity = 1;
        }

        extension(Window window)
        {
            // IsModal reads WPF's non-public _showingAsDialog field by reflection, so its result
            // follows that framework internal.
            public bool IsModal => (bool)typeof(Window).GetField("_showingAsDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
        }
    }
}
