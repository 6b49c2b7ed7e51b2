/*
 * A modal window, owned by the application's main window, that binds to a due-date view model and
 * hands the chosen date back as an optional value. OK and Cancel set the dialog result, which also
 * closes the window when it was opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class ChangeTaskDueDateDialog : Window, IChangeDueDateDialog
    {
        public ChangeTaskDueDateDialog(IChangeTaskDueDateViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = ViewModel;
            Owner = Application.Current.MainWindow;
        }


        public IChangeTaskDueDateViewModel ViewModel { get; }


        /// <summary>
        /// Returns None when there is no view model, because the null-conditional result then falls
        /// through to the fallback.
        /// </summary>
        public Option<DateTime> SelectedDate => ViewModel?.SelectedDate ?? Option<DateTime>.None;

        #region Private Methods

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Calendar_SelectedDatesChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Releases the mouse capture that the Calendar keeps after a selection, so the next
            // click goes to other controls such as the OK button.
            Mouse.Capture(null);
        }



        #endregion
    }
}
