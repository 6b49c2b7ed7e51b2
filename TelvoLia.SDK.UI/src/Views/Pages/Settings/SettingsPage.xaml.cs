/*
 * A page bound to the view model given at construction, exposing its Title and DataContext through
 * IPage.
 */
using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Views.Pages.Settings
{
    /// <summary>
    /// Data, sync, language and app-version settings of the signed-in user.
    /// </summary>
    public partial class SettingsPage : Page, ISettingsPage
    {
        public SettingsPage(ISettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
        }

        public ISettingsViewModel ViewModel { get; }

        string IPage.Title => Title;

        /// <summary>
        /// Setting DataContext through IPage rebinds the page but leaves ViewModel on the
        /// constructor's object.
        /// </summary>
        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
