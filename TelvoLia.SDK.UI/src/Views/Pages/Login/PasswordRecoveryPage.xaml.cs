using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;

namespace TelvoLia.SDK.UI.Views.Pages.Login
{
    /// <summary>
    /// Asks the server for a temporary password for the given server, portal and user.
    /// </summary>
    public partial class PasswordRecoveryPage : Page, IPasswordRecoveryPage
    {
        public PasswordRecoveryPage(IPasswordRecoveryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public IPasswordRecoveryViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
