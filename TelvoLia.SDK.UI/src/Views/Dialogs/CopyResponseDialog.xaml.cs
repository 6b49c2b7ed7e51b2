/*
 * A dialog that stays open while a response copy runs and closes itself when the event bus reports
 * the copy as completed, cancelled or failed. It subscribes in the constructor, scoped to the view
 * model's user context. The first of those events to arrive unsubscribes all three handlers and
 * sets the result: true for completed, false for the other two.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class CopyResponseDialog : ICopyResponseDialog
    {
        public CopyResponseDialog(ICopyResponseViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = viewModel;
            SubscribeEvents();
        }

        public ICopyResponseViewModel ViewModel { get; }

        #region Private Methods

        private void OnResponseCopyCanceled(ResponseCopyCancelled @event)
        {
            // Unsubscribes before switching to the UI thread, so a second outcome event that
            // arrives later no longer reaches this dialog.
            UnsubscribeEvents();
            ViewModel.UIInvoke(() =>
            {
                // Only the first result counts: if the user or an earlier event has already set
                // DialogResult, it is left alone rather than overwritten.
                if (!DialogResult.HasValue)
                {
                    DialogResult = false;
                }
            });
        }

        private void OnResponseCopyCompleted(ResponseCopyCompleted @event)
        {
            UnsubscribeEvents();
            ViewModel.UIInvoke(() =>
            {
                if (!DialogResult.HasValue)
                {
                    DialogResult = true;
                }
            });
        }

        private void OnResponseCopyFailed(ResponseCopyFailed @event)
        {
            UnsubscribeEvents();
            ViewModel.UIInvoke(() =>
            {
                if (!DialogResult.HasValue)
                {
                    DialogResult = false;
                }
            });
        }

        private void SubscribeEvents()
        {
            ViewModel.EventBus.Subscribe<ResponseCopyCancelled>(OnResponseCopyCanceled, SubscriptionLifetime.Scoped, ViewModel.UserContext);
            ViewModel.EventBus.Subscribe<ResponseCopyFailed>(OnResponseCopyFailed, SubscriptionLifetime.Scoped, ViewModel.UserContext);
            ViewModel.EventBus.Subscribe<ResponseCopyCompleted>(OnResponseCopyCompleted, SubscriptionLifetime.Scoped, ViewModel.UserContext);
        }

        private void UnsubscribeEvents()
        {
            ViewModel.EventBus.Unsubscribe<ResponseCopyCancelled>(OnResponseCopyCanceled);
            ViewModel.EventBus.Unsubscribe<ResponseCopyFailed>(OnResponseCopyFailed);
            ViewModel.EventBus.Unsubscribe<ResponseCopyCompleted>(OnResponseCopyCompleted);
        }



        #endregion
    }
}
