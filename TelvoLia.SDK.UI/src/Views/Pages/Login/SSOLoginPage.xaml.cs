using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.Pages.Login
{
    /// <summary>
    /// Single sign-on page: shows the portal's sign-in page and hands the access token it ends
    /// with to the view model.
    /// </summary>
    public partial class SSOLoginPage : Page, ISSOLoginPage
    {
        public SSOLoginPage(ISSOLoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;
            InitializeAsync();
        }

        // The browser gets the app's WebView2 environment before the sign-in page is loaded.
        private async void InitializeAsync()
        {
            await browser.Initialize();
            browser.Source = ViewModel.SSOLoginUrl;
        }

        public ISSOLoginViewModel ViewModel { get; }

        string IPage.Title => Title;

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        /// <summary>
        /// The sign-in flow ends on an address carrying access_token (the same query parameter the
        /// app gives the portal); that navigation is not shown, its token signs the user in.
        /// </summary>
        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var token = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                ? HttpUtility.ParseQueryString(uri.Query).Get(DTO.Constants.AccessTokenCookieName)
                : null;
            if (!string.IsNullOrEmpty(token))
            {
                e.Cancel = true;
                ViewModel.EventBus.Publish(new SSOLoginFrameLoaded(token));
            }
            else if (ViewModel.AdditionalLoggingRequiered)
            {
                ViewModel.Logger.Information("SSO login navigation: {uri}", e.Uri);
            }
        }

        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) => ViewModel.FirstFrameLoaded = true;

        private void OpenDevTools_OnClick(object sender, RoutedEventArgs e) => browser.CoreWebView2?.OpenDevToolsWindow();
    }
}
