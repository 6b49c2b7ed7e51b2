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
using TelvoLia.Common.Data;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Client;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DataModels.DAL;
using TelvoLia.SDK.DataModels.Interfaces;
using TelvoLia.SDK.DataModels.Models;
using TelvoLia.SDK.DeepLinks.Interfaces;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Processes;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.DTO.ProcessingEvents;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Entities;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Synchronization.Interfaces;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Helpers;
using TelvoLia.SDK.UI.ToastNotification;
using TelvoLia.SDK.UI.Resources;
using TelvoLia.SDK.UI.Events;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.Views;
using EntityEvents = TelvoLia.SDK.DTO.Entities.Events;
using TelvoLia.SDK.Utils;
using TelvoLia.SDK.UI.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZXing.Common;
using MahApps.Metro.Controls.Dialogs;
using ZXing;
using ZXing.Windows.Compatibility;
using TelvoLia.SDK.UI.Commands.Adapters;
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
        private async Task Initialize(string query, bool resetPageIndex, Option<Action> onWebViewInitialized)
        {
            var currentTime = DateTime.Now;
            await _webEngine.Initialize();
            Logger.Verbose($"WebView initialized in {(DateTime.Now - currentTime).TotalMilliseconds} ms.");

            onWebViewInitialized.IfSome(callback => callback());
            Query = query;

            IsExportToolbarEnabled = true;

            SwitchViewToEditModeCommand = new ActionCommand<IWebView>(
               () =>
               {
                   bool shouldDiscardLocal;
                   if (VotingState == VotingState.Downloading)
                   {
                        VotingEditModeHelper.SwitchViewToEditMode(true, false, _logger, this, ResponseModel, ProgressToastManager, LocalDataStorage, TaskExecutor, shouldDiscardLocalData, true, _webEngine, true);
                        return;
                    }

                   if (ResponseModel.ViewInternalState == ViewInternalStateEnum.Local)
                   {
                       shouldDiscardLocal = false;
                   }
                   else if (ResponseModel.ViewInternalState == ViewInternalStateEnum.ServerNewer)
                   {
                       shouldDiscardLocal = false;
                   }
                   else
                   {
                       shouldDiscardLocal = true;
                   }

                   VotingEditModeHelper.SwitchViewToEditMode(_shouldStartWithAutodownload, false, _logger, this, ResponseModel, ProgressToastManager, LocalDataStorage, TaskExecutor, shouldDiscardLocalData, false, _webEngine, shouldDiscardLocal);
               },
                this, UICommands.VotingStartEdit);

            VotingGoBackCommand = new ActionCommand<IWebView>(async () =>
            {
                try
                {
                    _webEngine.StartNavigation();
                    // An empty JS command stack means nothing to undo, so back returns to the
                    // start screen without reloading data.
                    if (_jsObject.JsCommands.Count == 0)
                    {
                        VotingState = VotingState.StartScreen;
                        return;
                    }
                    // A pending Save on top of the stack is popped and its local changes are
                    // dropped. Any other top command is unpublished through the JS object instead.
                    if (_jsObject.JsCommands.Peek().JsCommand == JsCommand.Save)
                    {
                        _jsObject.JsCommands.Pop();
                        await LocalDataStorage.CancelChanges(_responseModel.PageRequestId, _localId);
                    }
                    else
                    {
                        await _jsObject.Unpublish();
                    }

                    // Reloads the page after the undo. skipDecryption is true and attribute values
                    // are kept.
                    ResponseModel = await LocalDataStorage.Download(TaskExecutor, ResponseModel.CreateDownloadRequest(new DownloadParameters(_responseModel.PageIndex, _responseModel.Query, HasLocalData, skipDecryption: true, clearAttributeValues: false)));
                    // Checked before validation, so an attachment list in the reloaded model
                    // decides whether the engine is reinitialized further down.
                    var shouldReloadWebEngine = ResponseModel.TryGetAttachmentList(out _);
                    CanExportToPdf = ResponseModel.CanExportToPdf();
                    if (VotingState == VotingState.Navigating)
                    {
                        VotingState = VotingState.Viewing;
                    }

                    // If the edited view fails validation for a back navigation, the state is set
                    // back to Viewing and the draft, server and engine steps below are skipped.
                    if (!await ResponseModel.FormViewModel.IsValidEditedViewAsync(SaveSource.NavigateBack))
                    {
                        VotingState = VotingState.Viewing;
                        return;
                    }
                    InvalidateAll();

                    if (shouldReloadWebEngine)
                    {
                        await _webEngine.Initialize();
                    }
                    VotingState = VotingState.Viewing;

                    // These three events each report whether the reloaded model is Local,
                    // ServerNewer or Deleted, so every listener gets an explicit true or false.
                    VotingSaveHelper.SendDraftState(EventBus, _logger, ResponseModel.PageRequestId, ResponseModel.ViewInternalState == ViewInternalStateEnum.Local);

                    VotingSaveHelper.SendServerNewerState(EventBus, _logger, ResponseModel.PageRequestId, ResponseModel.ViewInternalState == ViewInternalStateEnum.ServerNewer);

                    VotingSaveHelper.SendServerDeletedState(EventBus, _logger, ResponseModel.PageRequestId, ResponseModel.ViewInternalState == ViewInternalStateEnum.Deleted);

                    if (_webEngine.CanGoBack)
                    {
                        _webEngine.GoBack();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in VotingGoBackCommand");
                    VotingState = VotingState.Viewing;
                    Serilog.Log.Error(ex, "Back action failed. VotingState: {State}", VotingState);
                }
            }, this, UICommands.VotingGoBack);

            BackButtonPressedCommand = new ActionCommand<IWebView>(async () =>
            {
                try
                {
                    _webEngine.StartNavigation();
                    // Closes without saving and auto-downloads the latest data. The 5_000 argument
                    // is passed through unchanged.
                    ResponseModel = await ResponseModel.CloseFormWithoutSaveAndAutoDownloadLatest(LocalDataStorage, TaskExecutor, VotingState, shouldDiscardLocalData, 5_000);
                }
                catch (Exception ex)
                {
                    VotingState = VotingState.Viewing;
                    _logger.Error(ex, "Back (hardware) action failed. VotingState: {State}", VotingState);
                }
            }, this, UICommands.VotingBackButtonPressed);

            VotingDownloadAllAttachmentsCommand = new ActionCommand<IWebView>(() =>
            {
                // Attachments are downloaded only while viewing, never during navigation, editing
                // or downloading.
                if (VotingState != VotingState.Viewing)
                {
                    return;
                }

                // Runs on the thread pool without being awaited, so the command returns at once
                // and exceptions stay inside the task.
                _ = Task.Run(async () =>
                {
                    await DownloadAllAttachments();
                });
            }, this, UICommands.DownloadAllAttachments);

            ExportToPdfCommand = new ActionCommand<IWebView>(() =>
            {
                ToggleToolbarMenu();
                // Export is fire-and-forget. CancelExportToPdfCommand stops it through _cts, which
                // may be null when no export has started.
                _ = ExportToPdf();
            }, this, UICommands.ExportToPdf);

            CancelExportToPdfCommand = new ActionCommand<IWebView>(() =>
            {
                _cts?.Cancel();
            }, this, UICommands.CancelExportToPdf);

            _queryProcessor = _dataModelsService.GetDataModelQueryProcessor();

            _jsObject = new JsObject(this);

            // Engine callbacks are registered only after _jsObject exists. The PDF button shows
            // only when the model allows export and it is not forced hidden.
            _webEngine.RegisterDependencies(_jsObject,
                OnNewWindowRequested,
                () => ResponseModel.CanExportToPdf() is true
                      && _keepPdfExportButtonHidden is false,
                OnNavigationStarting,
                () => ShowDownloadAllAttachmentToast = false,
                () => ShowExportToPdfToast = false,
                OnWebResourceRequested,
                OnMainWindowCloseRequested,
                () =>
                {
                    IsToolbarVisible = false;
                    VotingState = VotingState.StartScreen;
                });

            // An explicit initial page index wins. Otherwise -1 with resetPageIndex, else 0.
            PageIndex = _initialPageIndex.Match(x => x, () => resetPageIndex ? -1 : 0);

            // The state is set before the Uri so navigation events fired by loading the page
            // already see StartScreen.
            VotingState = VotingState.StartScreen;
            _webEngine.Uri = new Uri(ResponseModel.FormViewModel.GetPageUrl(PageIndex, Query, true));

            CancelAllDownloadsCommand = new ActionCommand<IWebView>(() => CancelAllDownloads(),
                this, UICommands.CancelAllDownloads);

            // Only the save-and-exit subscription is registered without the window lifetime.
            EventBus
                .Subscribe<InternetConnectionStateChanged>(OnInternetConnectionStateChanged, SubscriptionLifetime.WithWindow, this)
                .Subscribe<VotingSaveAndExitRequested>(_ => VotingState = VotingState.Navigating)
                .Subscribe<LogoutByUnauthorizedRequested>(OnLogoutByUnauthorized, SubscriptionLifetime.WithWindow, this)
                .Subscribe<VotingOpenAttachRequested>(OnRequestDownloadAttach, SubscriptionLifetime.WithWindow, this);

            // The native toolbar is shown unless the voting config hides it.
            IsToolbarVisible = !ResponseModel.FormViewModel.NativeVotingConfig.HideNativeToolbar;

            InvalidateAll();

        }
    }
}
