/*
 * Save-filter dialog that closes itself when the view model publishes CloseSaveFilterDialog and
 * takes its result from that event. The handler is removed either by the event itself or by the
 * window's Closed event, whichever comes first, so no handler stays bound to this window after it
 * is gone.
 */
using System.Windows;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class SaveFilterDialog : Window, ISaveFilterDialog
    {
        public ISaveFilterViewModel SaveFilterViewModel { get; }

        public SaveFilterDialog(ISaveFilterViewModel saveFilterViewModel)
        {
            InitializeComponent();
            DataContext = SaveFilterViewModel = saveFilterViewModel;
            // The subscription's lifetime is scoped to UserContext, not to this dialog, so
            // OnCloseDialog, or the window's closing, unsubscribes it explicitly.
            saveFilterViewModel.EventBus.Subscribe<CloseSaveFilterDialog>(OnCloseDialog, SubscriptionLifetime.Scoped, scope: saveFilterViewModel.UserContext);
            Closed += (_, _) => saveFilterViewModel.EventBus.Unsubscribe<CloseSaveFilterDialog>(OnCloseDialog);
        }

        private void OnCloseDialog(CloseSaveFilterDialog @event)
        {
            // Unsubscribing before setting the result means a second CloseSaveFilterDialog cannot
            // reach this handler and set DialogResult on a window that is already closing.
            SaveFilterViewModel.EventBus.Unsubscribe<CloseSaveFilterDialog>(OnCloseDialog);
            // The event's DialogResult becomes the window's result, which closes the modal dialog.
            SaveFilterViewModel.UIInvoke(() => DialogResult = @event.DialogResult);
        }
    }
}
