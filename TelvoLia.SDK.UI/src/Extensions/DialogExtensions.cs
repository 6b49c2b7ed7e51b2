/*
 * Shows WPF windows, IDialog instances and Win32 common dialogs modally over the topmost modal SDK
 * window, or over the main window. While the dialog is open, a WindowAdorner is placed over the
 * owner's content, and it is removed after the dialog closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Controls;
using static LanguageExt.Prelude;
using Application = System.Windows.Application;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class DialogExtensions
    {
        public static bool? ShowDialogEx(this Window dialog)
        {
            var owner = GetTopModalWindow();

            // A window is never set as its own owner, which WPF rejects.
            dialog.Owner = owner != dialog ? owner : null;

            return ShowDialogInternal(owner, () => dialog.ShowDialog());
        }

        public static bool ShowDialogEx(this IDialog dialog)
        {
            var owner = GetTopModalWindow();

            dialog.Owner = owner != dialog ? owner : null;

            // A null result from the IDialog is reported as false.
            return ShowDialogInternal(owner, () => dialog.ShowDialog()) ?? false;
        }

        public static bool? ShowDialogEx(this Microsoft.Win32.CommonDialog commonDialog)
        {
            return ShowDialogInternal(GetTopModalWindow(), () => commonDialog.ShowDialog());
        }

        public static bool? ShowDialogInternal(Window owner, Func<bool?> showDialog)
        {
            var layer = Option<AdornerLayer>.None;

            WindowAdorner adorner = null;

            if (owner != null)
            {
                // If the owner's content has no adorner layer, the adorner is created but never
                // added, and the removal below does nothing.
                layer = Optional(AdornerLayer.GetAdornerLayer(owner.Content as Visual));
                
                adorner = new WindowAdorner(owner.Content as UIElement);
                
                layer.IfSome(layer => layer.Add(adorner));
            }

            // The modal ShowDialog call blocks here until the dialog closes, so the adorner stays
            // in place for the whole time the dialog is open.
            var result = showDialog();

            if (owner != null)
            {        
                layer.IfSome(layer => layer.Remove(adorner));
            }

            if (owner != null && !owner.IsFocused)
            {
                owner.Focus();
            }

            return result;
        }

        public static Window GetTopModalWindow()
        {
            // Picks the last modal window in Application.Current.Windows whose type's full name
            // starts with the SDK UI namespace; if none is found, it falls back to the main
            // window, which can be null.
            return Application.Current.Windows.Cast<Window>().Filter(wnd =>
                    wnd.GetType().FullName.StartsWith("TelvoLia.SDK.UI")
                    && wnd.IsModal).Reverse()

                .HeadOrNone().MatchUnsafe(wnd => wnd, () => Application.Current?.MainWindow);
        }
    }
}
