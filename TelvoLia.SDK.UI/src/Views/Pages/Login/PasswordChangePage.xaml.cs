using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;

namespace TelvoLia.SDK.UI.Views.Pages.Login
{
    /// <summary>
    /// Replaces a temporary password: the new one typed twice.
    /// </summary>
    public partial class PasswordChangePage : Page, IPasswordChangePage
    {
        public PasswordChangePage(IPasswordChangeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public IPasswordChangeViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        // PasswordBox.Password is not a dependency property, so both boxes are copied by hand.
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Password = passwordBox.Password;
            ViewModel.RepeatedPassword = repeatedPasswordBox.Password;
        }
    }
}
