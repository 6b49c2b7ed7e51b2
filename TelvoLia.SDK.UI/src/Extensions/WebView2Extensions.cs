using System;
using System.Collections.Generic;
using System.IO;
using LanguageExt;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Core.Services.Voting;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class WebView2Extensions
    {
        public static async Task<Option<string>> SafeEvaluateScriptAsync(this WebView2 webView, string js)
        {
            try
            {
                return await webView.ExecuteScriptAsync(js);
            }
            catch (Exception)
            {
                return Option<string>.None;
            }
        }

        public static async Task<bool> SafeExecuteScriptAsync(this WebView2 webView, string js)
        {
            try
            {
                await webView.ExecuteScriptAsync(js);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task Initialize(this WebView2 webView)
        {
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var browserPath = Path.Combine(directory, "Microsoft.WebView2.FixedVersionRuntime.116.0.1938.76.x64");
            var tempDirectory = Path.GetTempPath();
            var userDataPath = Path.Combine(tempDirectory, "fieldapp.example", "WebView2");
            var browserArguments = "--proxy-auto-detect";
#if DEBUG
            browserArguments = "--remote-debugging-port=8888 " + browserArguments;
#endif
            var environment = await CoreWebView2Environment.CreateAsync(browserPath, userDataPath,
                new CoreWebView2EnvironmentOptions(browserArguments)
            );

            await webView.EnsureCoreWebView2Async(environment);

            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webView.CoreWebView2.Settings.AreHostObjectsAllowed = true;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        }

        public static CoreWebView2WebResourceResponse CreateWebResponse(this WebView2 webView, byte[] data, int statusCode,
            string statusPhrase)
        {
            return webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(data), statusCode, statusPhrase, null);
        }

        public static CoreWebView2Cookie CreateCookie(this WebView2 webView, string name, string value, string domain)
        {
            return webView.CoreWebView2.CookieManager.CreateCookie(name, value, domain, string.Empty);
        }

        public static WebView2 AddCookie(this WebView2 webView, CoreWebView2Cookie cookie)
        {
            webView.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
            return webView;
        }

        public static CoreWebView2WebResourceResponse AddHeader(this CoreWebView2WebResourceResponse response, string key,
            string value)
        {
            response.Headers.AppendHeader(key, value);
            return response;
        }

        public static IWebViewRequest ToWebViewRequest(this CoreWebView2WebResourceRequest request)
        {
            var uri = request.Uri;
            var noContentDispostionLoadedFromCache = false;
            if (request.Uri.EndsWith(@"?no-content-disposition=img"))
            {
                uri = uri.Remove(@"?no-content-disposition=img");
                noContentDispostionLoadedFromCache = true;
            }

            return new WebViewRequest(uri, request.Method, request.Content, request.Headers, noContentDispostionLoadedFromCache);
        }

        public static void RemoveUnnecessaryContextMenuItems(this IList<CoreWebView2ContextMenuItem> menuItems)
        {
            for (var i = 0; i < menuItems.Count; i++)
            {
                if (RemoveIfUnnecessary(menuItems[i].Name))
                {
                    menuItems.RemoveAt(i);
                    i--;
                }
            }
        }

        internal static bool RemoveIfUnnecessary(string name)
        {
            switch (name)
            {
                case "copy":
                case "paste":
                case "cut":
                    return false;
                default:
                    return true;
            }
        }
    }
}
