using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;

namespace TelvoLia.SDK.UI.Views.Pages.Login
{
    /// <summary>
    /// Sign-in page: server (changed on its own page), portal, user name and password.
    /// </summary>
    public partial class LoginPage : Page, ILoginPage
    {
        public LoginPage(ILoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public ILoginViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        // PasswordBox.Password is not a dependency property, so it is copied by hand.
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => ViewModel.Password = passwordBox.Password;
    }
}
