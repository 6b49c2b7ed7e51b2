/*
 * A modal window, owned by the main window, that lets the user choose a new task status through
 * its view model. Change returns true and Cancel returns false, and the caller reads the chosen
 * status afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class ChangeTaskStatusDialog : Window, IChangeStatusDialog
    {
        public ChangeTaskStatusDialog(IChangeTaskStatusViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = ViewModel;
            Owner = Application.Current.MainWindow;
        }


        public IChangeTaskStatusViewModel ViewModel { get; }

        /// <summary>
        /// Reads from the view model's current entry each time it is called, so it should be read
        /// after the dialog returns true.
        /// </summary>
        public MyTaskStatus Status => ViewModel.CurrentStatus.Status;


        #region Private Methods

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }


        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }


        #endregion
    }
}
