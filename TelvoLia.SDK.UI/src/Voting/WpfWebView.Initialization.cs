using Autofac;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac.Core;
using TelvoLia.Common;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.Views;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;
using TelvoLia.SDK.UI.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZXing.Common;
using MahApps.Metro.Controls.Dialogs;
using ZXing;
using ZXing.Windows.Compatibility;
using MahApps.Metro.Controls;

// ReSharper disable once CheckNamespace
namespace TelvoLia.SDK.UI.Voting
{
    public partial class WpfWebView : WebEngineBase, IVotingManager, IWebView
    {
        /// <summary>
        /// Sets up the browser engine, then wires every command and subscription, then points the
        /// engine at the start page. The callback runs right after engine init, before Query and
        /// the commands are set.
        /// </summary>
        private async Task InitializeAsync(string query, bool resetPageIndex, Option<Action> onWebViewInitialized)
        {
            var currentTime = DateTime.Now;
            await _webEngine.Initialize();
            Logger.Verbose($"WebView initialized in {(DateTime.Now - currentTime).TotalMilliseconds} ms.");

            onWebViewInitialized.IfSome(callback => callback());
            Query = query;

            IsExportToolbarEnabled = true;

            // The page learns of the switch through its mode change.
            SwitchViewToEditModeCommand = new ActionCommand<IWebView>(Edit, Some<IWebView>(this), UICommands.WpfWebViewSwitchViewToEditMode);

            VotingGoBackCommand = new ActionCommand<IWebView>(() =>
            {
                // Unchanged responses are left at once. Changed ones ask whether to save (the page
                // saves and the view closes after the save), discard or stay.
                if (!IsChanged())
                {
                    _ = CloseWithoutSave();
                    return;
                }

                new CustomDialog(
                    EventBus,
                    GetVotingGoBackDialogRequest(),
                    kind =>
                    {
                        switch (kind)
                        {
                            case CustomDialogButtonKind.POSITIVE:
                                CloseWithSave();
                                break;
                            case CustomDialogButtonKind.NEGATIVE:
                                return CloseWithoutSave();
                        }

                        return Task.CompletedTask;
                    }).ShowDialogEx();
            }, Some<IWebView>(this), UICommands.WpfWebViewVotingGoBack);

            // The page handles the back press itself when its script is ready; otherwise the
            // native go-back runs.
            BackButtonPressedCommand = new ActionCommand<IWebView>(GoBack, Some<IWebView>(this), UICommands.WpfWebViewBackButtonPressed);

            VotingDownloadAllAttachmentsCommand = new ActionCommand<IWebView>(DownloadAllFiles, Some<IWebView>(this), UICommands.WpfWebViewDownloadAllAttachments);

            // Export is fire-and-forget. CancelExportToPdfCommand stops it through its token
            // source, which may be null when no export has started.
            ExportToPdfCommand = new ActionCommand<IWebView>(ExportToPdf, Some<IWebView>(this), UICommands.WpfWebViewExportToPdf);

            CancelExportToPdfCommand = new ActionCommand<IWebView>(() =>
            {
                _exportToPdfCancellationToken?.Cancel();
            }, Some<IWebView>(this), UICommands.CancelWpfWebViewExportToPdf);

            _queryProcessor = _dataModelsService.GetDataModelQueryProcessor();

            _jsObject = new JsObject(this);

            // Engine callbacks are registered only after _jsObject exists. Downloads are left to
            // the browser, and a script alert hides the native spinner before it shows.
            _webEngine.RegisterDependencies(_jsObject,
                OnNewWindowRequested,
                () => false,
                OnNavigationStarting,
                HideNativeSpinner,
                () => _ = OnNavigationCompleted(),
                OnWebResourceRequested,
                OnMainWindowCloseRequested,
                () =>
                {
                    IsToolbarVisible = false;
                    VotingState = VotingState.Closed;
                });

            // An explicit initial page index wins. Otherwise -1 with resetPageIndex, else 0.
            PageIndex = _initialPageIndex.Match(x => x, () => resetPageIndex ? -1 : 0);

            // The state is set before the Uri so navigation events fired by loading the page
            // already see it loading.
            VotingState = VotingState.Loading;
            _webEngine.Uri = new Uri(ResponseModel.FormViewModel.GetPageUrl(PageIndex, Query, true));

            CancelAllDownloadsCommand = new ActionCommand<IWebView>(CancelAllDownloads,
                Some<IWebView>(this), UICommands.WpfWebViewCancelAllDownloads);

            // Only the save-and-exit subscription is registered without the view's lifetime.
            EventBus
                .Subscribe<InternetConnectionStateChanged>(OnInternetConnectionStateChanged, SubscriptionLifetime.Scoped, this)
                .Subscribe<VotingSaveAndExitRequested>(_ => SaveAndExit())
                .Subscribe<LogoutByUnauthorizedRequested>(OnLogoutByUnauthorized, SubscriptionLifetime.Scoped, this)
                .Subscribe<VotingOpenAttachRequested>(OnRequestDownloadAttach, SubscriptionLifetime.Scoped, this);

            // The native toolbar is shown unless the voting config hides it.
            IsToolbarVisible = !ResponseModel.FormViewModel.NativeVotingConfig.HideNativeToolbar;

            InvalidateAll();

        }
    }
}
