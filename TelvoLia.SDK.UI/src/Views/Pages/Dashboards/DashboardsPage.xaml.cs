/*
 * Shows the list of dashboards and keeps its filtering current. The view model refilters its
 * default collection view over lvDashboards' items on the UI thread. This happens when the list
 * loads and whenever an UpdateFiltering event arrives on the event bus, where the page subscribes
 * permanently under the view model's UserContext.
 */
using LanguageExt;
using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.Events;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Dashboards
{
    /// <summary>
    /// Lógica de interacción para DashboardsPage.xaml
    /// </summary>
    public partial class DashboardsPage : Page, IDashboardsPage
    {
        public DashboardsPage(IDashboardsViewModel viewModel)
        {
            ViewModel = viewModel;

            InitializeComponent();

            this.DataContext = ViewModel;

            ViewModel.EventBus
                     .Subscribe<UpdateFiltering>(_ => UpdateFiltering(),
                                                 DTO.SubscriptionLifetime.Permanent,
                                                 ViewModel.UserContext);
        }

        public IDashboardsViewModel ViewModel { get; }

        private void LvDashboards_OnLoaded(object sender, RoutedEventArgs e) => UpdateFiltering();

        /// <summary>
        /// When GetDefaultView returns no view, nothing happens. Otherwise the view model's
        /// filtering update is run through UIInvoke.
        /// </summary>
        public void UpdateFiltering() => ViewModel
            .GetDefaultView(lvDashboards.ItemsSource)
            .IfSome(view => ViewModel.UIInvoke(()
                    => { ViewModel.UpdatedFilteringOnView(view); }));

        #region IPage members

        string IPage.Title => base.Title;
        object IPage.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }
        #endregion

    }
}
