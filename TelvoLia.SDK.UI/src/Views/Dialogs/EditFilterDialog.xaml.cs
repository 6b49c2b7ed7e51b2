/*
 * Hosts a FilterPage for an edit-filter view model inside a frame. It closes itself with that
 * event's result when a CloseEditDialog event arrives on the model's event bus.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Views.Pages.Tasks.Filters;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class EditFilterDialog : Window, IEditFilterDialog
    {
        private FilterPage? _filterPage;

        public EditFilterDialog(IEditFilterViewModel model)
        {
            InitializeComponent();
            DataContext = model;
            ViewModel = model;


            _filterPage = new FilterPage(model.FilterItemViewModel);
            Frame.Content = _filterPage;

            // The subscription is one-time under the model's user context, and OnCloseDialog also
            // unsubscribes explicitly before closing.
            model.EventBus.Subscribe<CloseEditDialog>(OnCloseDialog, SubscriptionLifetime.OneTime, model.UserContext);
            this.Deactivated += EditFilterDialog_Deactivated;
            
        }

        public IEditFilterViewModel ViewModel { get; }

        private void EditFilterDialog_Deactivated(object? sender, EventArgs e)
        {
            // Forwards deactivation of the window to the hosted filter page.
            _filterPage?.Deactivate();
        }

        private void OnCloseDialog(CloseEditDialog @event)
        {
            ViewModel.EventBus.Unsubscribe<CloseEditDialog>(OnCloseDialog);

            // DialogResult is assigned through UIInvoke so the window is only touched on the UI
            // thread.
            ViewModel.UIInvoke(() => DialogResult = @event.DialogResult);
        }
    }
}
