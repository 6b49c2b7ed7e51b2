using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;

namespace TelvoLia.SDK.UI.Views.Pages.Login
{
    /// <summary>
    /// Takes a new server address, checked by the view model before the login page gets it.
    /// </summary>
    public partial class ServerChangePage : Page, IServerChangePage
    {
        public ServerChangePage(IServerChangeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public IServerChangeViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
