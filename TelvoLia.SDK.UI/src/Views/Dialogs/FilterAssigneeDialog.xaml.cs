/*
 * Modal assignee-filter dialog bound to an IFilterAssigneeViewModel. Apply closes it with true;
 * Cancel first asks the view model to undo its filter changes and then closes it with false.
 */
using System.Windows;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.Tasks.Filters;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class FilterAssigneeDialog : Window, IFilterAssigneeDialog
    {

        public FilterAssigneeDialog(IFilterAssigneeViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
            ViewModel = viewModel;
        }

        public IFilterAssigneeViewModel ViewModel { get; }

        private void ApplyFiltersBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The undo runs before closing, so the caller sees the reverted state once ShowDialog
            // returns false.
            this.ViewModel.CancelFilterChanges();
            this.DialogResult = false;
        }
    }
}
