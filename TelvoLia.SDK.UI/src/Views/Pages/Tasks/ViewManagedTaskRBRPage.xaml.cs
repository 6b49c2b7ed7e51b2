using System;
using System.Windows.Controls;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.Pages.Tasks
{
    /// <summary>
    /// Read-only view of a team task's submitted response: the response page at the given address,
    /// under its title, participant and submit date.
    /// </summary>
    public partial class ViewManagedTaskRBRPage : Page, IViewTeamTaskRBRPage
    {
        public ViewManagedTaskRBRPage(IViewTeamTaskRBRViewModel viewModel, TeamTaskRBRUrl url)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
            InitializeAsync(new Uri(url.Value));
        }

        // The browser gets the app's WebView2 environment before the response page is loaded.
        private async void InitializeAsync(Uri address)
        {
            await browser.Initialize();
            browser.Source = address;
        }

        public IViewTeamTaskRBRViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
