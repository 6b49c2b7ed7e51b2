/*
 * Modal dialog for reassigning a task, bound to its view model. When the bus reports that contacts
 * have loaded, the list scrolls to the event's current item through UIInvoke. The buttons only set
 * DialogResult or clear the filter, and AssigneeId reads the view model's current assignee.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class ReassignTaskDialog : Window, IReassignDialog
    {
        public IReassignTaskViewModel ViewModel { get; }

        public ReassignTaskDialog(IReassignTaskViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
            // The subscription uses the view model as its scope.
            ViewModel.EventBus.Subscribe<ReassignContactsLoadCompleted>(OnContentLoadCompleted, SubscriptionLifetime.Scoped, scope: ViewModel);
        }

        public long AssigneeId => ViewModel.CurrentAssignee.AssigneeId;

        private void OnContentLoadCompleted(ReassignContactsLoadCompleted @event) =>
            ViewModel.UIInvoke(() => assigneesList.ScrollItemsControlIntoView(@event.CurrentItem));

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog, so the confirmation is
            // requested after the dialog has been told to close.
            DialogResult = true;
            ViewModel.ShowConfirmationDialog();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.Filter = string.Empty;
        }
    }
}
