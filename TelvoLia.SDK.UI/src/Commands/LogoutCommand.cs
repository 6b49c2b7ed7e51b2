/*
 * Logs the user out. Execute either shows a confirmation dialog or, when its parameter is a
 * boolean true, logs out at once. Logout first cancels pending response, task, log and attachment
 * transfers and any running sync. It then ends the user's event-bus lifetime scope, closes the
 * file and data storages, and signs out through the user service. Finally it navigates to the
 * login page and prefills it with the account the service returns. Whether work is still running
 * chooses the dialog text, sets the flags on the dialog buttons, and decides whether a wait cursor
 * shows during cancellation.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static LanguageExt.Prelude;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.DTO.Entities.Forms;
using static TelvoLia.SDK.UI.ViewModels.AbstractViewModel;

namespace TelvoLia.SDK.UI.Commands
{
    public class LogoutCommand<TContext> : LoggableCommandBase<TContext>, ICommand where TContext : IAbstractViewModel
    {
        /// <summary>
        /// _syncService, _responseUploader and _taskUploader both choose the dialog text and are
        /// cancelled on logout.
        /// </summary>
        private readonly IUserContext _userContext;
        private readonly IRootViewModel _rootViewModel;
        private readonly IEventBus _eventBus;
        private readonly IUserService _userService;
        private readonly IStorageManager<IDbConnection> _dmStorageManager;
        private readonly IUploader<IFormResponseUploadContext, FormResponse> _responseUploader;
        private readonly IUploader<ILogUploadContext, string> _logUploader;
        private readonly IStorageManager<IFileManager> _storageManager;
        private readonly IMainNavigationService _navigationService;
        private readonly IFileManager _fileManager;
        private readonly ISyncService _syncService;
        private readonly IAttachmentDownloader _attachmentDownloader;
        private readonly IUploader<ITaskUploadContext, MyTask> _taskUploader;
        public string CommonMsg => GetResource("Logout.CommonMessage");
        public string SyncInProgressMsg => GetResource("Logout.SyncInProgressMsg");
        public string UploadInProgressMsg => GetResource("Logout.UpploadInProgressMsg");

        public LogoutCommand(IEventBus eventBus, IUserService userService, IUserContext userContext, IMainNavigationService navigationService, ISyncService syncService, IAttachmentDownloader attachmentDownloader, IUploader<ITaskUploadContext, MyTask> taskUploader, IStorageManager<IFileManager> storageManager, IFileManager fileManager, IRootViewModel rootViewModel, IStorageManager<IDbConnection> dmStorageManager, IUploader<IFormResponseUploadContext, FormResponse> responseUploader, IUploader<ILogUploadContext, String> logUploader, TContext context, LanguageExt.Option<Func<bool>> canExecute = default, LanguageExt.Option<string> analyticKey = default) : base(context, UICommands.Logout, canExecute, analyticKey)
        {
            _eventBus = eventBus;
            _userService = userService;
            _navigationService = navigationService;
            _userContext = userContext;
            _rootViewModel = rootViewModel;
            _dmStorageManager = dmStorageManager;
            _responseUploader = responseUploader;
            _logUploader = logUploader;
            _storageManager = storageManager;
            _fileManager = fileManager;
            _syncService = syncService;
            _attachmentDownloader = attachmentDownloader;
            _taskUploader = taskUploader;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (!CanExecuteInternal(parameter))
            {
                return;
            }

            this.Log();

            // When executing the command, if the first parameter is "true" as a Boolean object
            // this informs the logout command that the user has consented to abort any running
            // downloads and uploads, and proceed with the logout.  The confirmation dialog is
            // bypassed in this case... used mainly for testing without graphical user interface.
            switch((parameter is Boolean, parameter is Boolean && (bool)parameter))
            {
                // Only a boxed true matches. False, null or any other object falls through to the
                // dialog.
                case (true, true):
                    Logout(this.IsAnySyncInProgress());
                    break;
                default:
                    // The dialog's result is not used. The logout itself runs from the dialog
                    // callback.
                    this.CreateDialog()
                        .ShowDialogEx();
                    break;
            }
        }

        private string GetDialogMessage()
        {
            // A running sync takes precedence over uploads. With a sync running and three queued
            // responses, the sync message is shown.
            if (_syncService?.IsSyncInProgress ?? false)
            {
                return SyncInProgressMsg;
            }

            if (_responseUploader.Count > 0 || _taskUploader.Count > 0)
            {
                return UploadInProgressMsg;
            }

            return CommonMsg;
        }

        private CustomDialog CreateDialog()
        {
            var message = GetDialogMessage();

            // The positive and cancel buttons always get opposite flags. The positive button gets
            // true when nothing is running, and the reverse holds while work is in progress.
            var dialogRequest = new CustomDialogRequest(
                GetResource("Logout.DialogTitle"),
                message,
                new CustomDialogButton(
                    CustomDialogButtonKind.POSITIVE,
                    GetResource("Logout.LogoutButtonLabel"),
                    !this.IsAnySyncInProgress()),
                new CustomDialogButton(CustomDialogButtonKind.NEGATIVE,
                GetResource("CustomDialog.CancelButtonLabel"),
                this.IsAnySyncInProgress()));

            // The callback is async so that it can await Logout. Any button kind other than
            // POSITIVE does nothing.
            var customDialog = new CustomDialog(this._eventBus, dialogRequest, async kind =>
            {
                switch (kind)
                {
                    case CustomDialogButtonKind.POSITIVE:
                        // The running state is checked again when the button is clicked, so work
                        // that finished while the dialog was open no longer brings up the wait
                        // cursor.
                        await Logout(this.IsAnySyncInProgress());
                        break;
                    default:
                        break;
                }
            });
            return customDialog;
        }

        private bool IsAnySyncInProgress()
        {
            // Without a user context, nothing counts as running, so Logout skips the wait cursor
            // and the buttons get their idle flags.
            if (_rootViewModel.UserContext is null)
            {
                return false;
            }

            return _syncService.IsSyncInProgress
                   || _responseUploader.Count > 0
                   || _taskUploader.Count > 0;
        }

        /// <summary>
        /// The steps run in this order: cancel and clean up, close the storages, publish the global
        /// cancellation, sign out, then navigate.
        /// </summary>
        private async Task Logout(Boolean anySyncInProgress)
        {
            var logger = _rootViewModel.Logger;
            if (anySyncInProgress)
            {
                // LogoutStarted is set only on this path. Mouse.OverrideCursor forces the wait
                // cursor across the whole application until it is cleared below.
                _rootViewModel.LogoutStarted = true;
                Mouse.OverrideCursor = Cursors.Wait;
            }
            // Runs synchronously. The cancellations are requested, not awaited.
            DoPreLogoutActions(_rootViewModel);

            if (anySyncInProgress)
            {
                Mouse.OverrideCursor = null;
            }

            _eventBus.EndLifetimeScope(_userContext);
            _rootViewModel.UnsubscribeBusinessLayerEvents();

            _rootViewModel.DoPostLogoutCleanup();

            _fileManager.CloseStorage();
            _storageManager.CloseAllStorages();
            _dmStorageManager.CloseAllStorages();

            _rootViewModel.EventBus.Publish(new GlobalCancellationRequested());

            var cts = new System.Threading.CancellationTokenSource();
            
            await _userService.UserSignOut(cts.Token);
            
            // The async lambda becomes an async void Action, and NavigateTo cannot await it.
            // Logout may therefore return before the page is branded and prefilled. Within the
            // lambda, branding comes first and InvalidateAll last.
            _navigationService.NavigateTo<ILoginPage>(Some<Action<ILoginPage>>(async (page) =>
            {
                await page.ViewModel.ApplyBranding();
                page.ViewModel.PrefillLastLoggedParams(await _userService.GetAccount(cts.Token));
                page.ViewModel.InvalidateAll();
            }));
            // Forces a blocking collection of all generations once navigation has been requested.
            System.GC.Collect();
        }

        /// <summary>
        /// Each cancellation is requested only when that component reports work. For example, an
        /// empty task queue leaves _taskUploader untouched. A running sync is stopped by publishing
        /// SyncCancellationRequested on the bus.
        /// </summary>
        public void DoPreLogoutActions(IRootViewModel rootViewModel)
        {
            if (_responseUploader.Count > 0)
            {
                _responseUploader?.CancelAll();
            }

            if(_taskUploader.Count > 0)
            {
                _taskUploader.CancelAll();
            }

            // Any stops at the first running or queued task it finds.
            if (_attachmentDownloader.GetAllRunningAndQueuedTasks().Any())
            {
                _attachmentDownloader?.CancelAll();
            }
            
            if (_syncService.IsSyncInProgress)
            {
                rootViewModel.EventBus.Publish(new SyncCancellationRequested());
                
            }

            if (_logUploader.Count > 0)
            {
                _logUploader.CancelAll();
            }

            // The scope is ended for the root view model's UserContext. After that, business-layer
            // events are unsubscribed, cleanup runs, and GlobalCancellationRequested goes out
            // last.
            rootViewModel.EventBus.EndLifetimeScope(rootViewModel.UserContext);
            rootViewModel.UnsubscribeBusinessLayerEvents();

            rootViewModel.DoPostLogoutCleanup();
            // cancel other operations
            
            rootViewModel.EventBus.Publish(new GlobalCancellationRequested());
        }
    }
}
