/*
 * Shows a dashboard run in a WebView2 browser, remembers the address of the last dashboard run,
 * and turns native.rbr redirect navigations into direct navigations to the account server that
 * carry the user's access token. The constructor wires up the view model and starts the browser
 * setup without awaiting it. That setup hooks the browser's navigation events, adds an
 * access_token cookie for the account server host, and only then publishes
 * DashboardBrowserInitialized with the view model's HashId. The redirect rewrite shows the back
 * button, and clicking it hides the button again and returns to the remembered dashboard run.
 */
using LanguageExt;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Specialized;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Dashboards
{
    /// <summary>
    /// Lógica de interacción para DashboardPage.xaml
    /// </summary>
    public partial class DashboardPage : Page, IDashboardPage
    {
        private string                 _homeUrl;
        private readonly IUserService _userService;

        public DashboardPage(Interfaces.UI.Dashboards.IDashboardViewModel viewModel, IUserService userService)
        {
            InitializeComponent();

            _userService = userService;
            DataContext  = ViewModel = viewModel;

            // The constructor returns before the browser is ready, so other code learns that the
            // browser is ready through the DashboardBrowserInitialized event published at the end
            // of this method.
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            await browser.Initialize();

            // A request to open a new window is answered with this same browser instance, so the
            // navigation then starts in this browser and passes through the NavigationStarting
            // handler below.
            browser.CoreWebView2.NewWindowRequested += (_, e)=>
            {
                e.NewWindow = browser.CoreWebView2;
            };

            browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (e.Uri.Contains("dashboards/run/"))
                {
                    // El _homeUrl se guarda únicamente cuando el NavigationStarting del WebView2 es un run del dashboard
                    _homeUrl = e.Uri;
                }

                // Addresses that already contain access_token are skipped, so a navigation that
                // already carries the token is not rewritten a second time.
                if (e.Uri.Contains("redirect/rbr") && e.Uri.Contains("native.rbr") && !e.Uri.Contains("access_token="))
                {
                    // Cuando llega a la url de native.rbr, se añade el access_token y la ?url para la redirección
                    Uri uri = new Uri(e.Uri);
                    NameValueCollection redirectQuery = HttpUtility.ParseQueryString(uri.Query);
                    // The target comes from the redirect's url parameter. For example,
                    // ...native.rbr?url=<server>/x&Enc_Dir=a&signature=b leads to
                    // <server>/x?Enc_Dir=a&signature=b&access_token=<token>&comeFromTasksManagement=mobile.
                    // Any query the target already had comes first.
                    UriBuilder otherUri = new UriBuilder(redirectQuery.Get("url"));
                    // If the target's scheme and host differ from the account server, the
                    // navigation is left as it is and no token is added.
                    if (!IsAccountServerUri(otherUri.Uri))
                    {
                        // El access_token solo se envía al servidor de la cuenta
                        return;
                    }
                    NameValueCollection otherQuery = HttpUtility.ParseQueryString(otherUri.Query);

                    otherQuery.Add("Enc_Dir", redirectQuery.Get("Enc_Dir"));
                    otherQuery.Add("signature", redirectQuery.Get("signature"));
                    otherQuery.Add("access_token", _userService.Account.AccessToken);
                    otherQuery.Add("comeFromTasksManagement", "mobile");

                    otherUri.Query = otherQuery.ToString();

                    ViewModel.IsBackButtonVisible = true;
                    browser.Source = otherUri.Uri;
                }
            };

            // Se añade la cookie necesaria para ir al dashboard sin tener que volver a autenticarse
            browser.AddCookie(browser.CreateCookie("access_token", _userService.Account.AccessToken, _userService.Account.ServerUrl.Replace("https://", string.Empty)));

            ViewModel.EventBus.Publish(new Events.DashboardBrowserInitialized(ViewModel.HashId));
        }

        /// <summary>
        /// Only scheme, host and port are compared, ignoring case, so path and query play no part.
        /// If Account.ServerUrl is not an absolute URI, nothing matches.
        /// </summary>
        private bool IsAccountServerUri(Uri uri)
            => Uri.TryCreate(_userService.Account.ServerUrl, UriKind.Absolute, out Uri server)
               && Uri.Compare(uri, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            browser.CoreWebView2.OpenDevToolsWindow();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsBackButtonVisible = false;
            // Navigates back to the last dashboard run recorded by NavigationStarting.
            browser.Source = new Uri(_homeUrl);
        }

        #region IPage members Implementations
        public Interfaces.UI.Dashboards.IDashboardViewModel ViewModel { get; }
        string IPage.Title => base.Title;
        object IPage.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }
        #endregion
    }
}
