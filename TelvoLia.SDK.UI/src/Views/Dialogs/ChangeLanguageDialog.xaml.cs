/*
 * A WPF window that binds to the shared settings view model so the user can pick a language, and
 * closes with a true result when Apply is clicked.
 */
using System.Windows;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class ChangeLanguageDialog : Window, IChangeLanguageDialog
    {
        public ChangeLanguageDialog(ISettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public ISettingsViewModel ViewModel { get; }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
