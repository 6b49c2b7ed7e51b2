/*
 * Handles the root view's commands: switching between own and team tasks, forms, dashboards and
 * settings, running a full or incremental sync and an upload-only sync, context search, and
 * logout. Most page switches first cancel ManagedTasksViewModel's token and then call NavigateTo.
 * Sync and UploadAll share the SyncInProgress guard and the internet check, call Synchronize, and
 * then refresh the forms and tasks view models on the UI thread. LogoutStarted, set by the
 * unauthorized-logout handler, is read after a sync finishes so that no refresh runs once logout
 * has begun.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LanguageExt;
using LanguageExt.SomeHelp;
using MahApps.Metro.Controls;
using Serilog;
using Serilog.Events;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Attachments;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Behaviors;
using TelvoLia.SDK.UI.ViewModels.Dashboards;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    /// <summary>
    /// Flips FormsExpanded. If a form is selected, it opens the forms page and asks the forms list
    /// to refresh. If none is selected, it selects the first form, or stays None when
    /// FormsViewModel is null or has no forms.
    /// </summary>
    private void ToggleFormsExpanded()
    {
        FormsExpanded = !FormsExpanded;

        SelectedForm.Match(
            formVM =>
            {
                NavigateTo<IFormsPage>();
                EventBus.Publish(new FormsListRefreshRequested());
            },
            () => { SelectedForm = FormsViewModel?.Forms.HeadOrNone() ?? None; });
    }

    /// <summary>
    /// Calls NavigateToTasks with false.
    /// </summary>
    private void NavigateToTasksWithoutRefresh() =>
        NavigateToTasks(false);

    /// <summary>
    /// Does nothing when team tasks are already shown. Bulk selection is reset before the switch,
    /// and InvalidateAll runs after it so that bound properties reflect the new list.
    /// </summary>
    private void NavigateToTeamTasks()
    {
        if (!IsTeamTasksSelected)
        {
            ResetBulkActionsSelection();

            this.SwitchToTeamTasks(invokedByDeepLink: false);

            InvalidateAll();
        }
    }

    /// <summary>
    /// Switches back from team tasks. The settings read is awaited inside UIInvokeAsync, so every
    /// property change below happens on the UI thread.
    /// </summary>
    private void NavigateToOwnTasks()
    {
        if (IsTeamTasksSelected)
        {
            ResetBulkActionsSelection();

            UIInvokeAsync(async () =>
            {
                var settings = await _settingsService.GetSettingsAsync();

                // Gives the shared tasks page its own-tasks view model back, restores card or list
                // view from settings, and carries over the task definition selected in the team
                // view.
                TasksPage.DataContext = TasksViewModel;
                IsTeamTasksSelected = false;

                TasksViewModel.IsCardView = settings.TaskCardViewActive;
                TasksViewModel.SelectedTaskDefinition = ManagedTasksViewModel.SelectedTaskDefinition;

                // Task counts are recomputed for each definition and for the all-tasks entry,
                // since they may be stale after the team view was shown.
                TasksViewModel.TaskDefinitions.Iter(td => td.UpdateTasksCount());
                TasksViewModel.AllTasksTD.UpdateTasksCount();

                SearchService.ContextSearchPhrase = null;
                (TasksViewModel as ISearchable)?.Clear();

                // These two properties depend on IsTeamTasksSelected, so their change is raised by
                // hand.
                OnPropertyChanged(nameof(IsFilterByTextSupport));
                OnPropertyChanged(nameof(ContextSearchWatermark));

                // Signals the team view's pending work to stop now that it is hidden.
                ManagedTasksViewModel.CancellationTokenSource.Cancel();

                InvalidateAll();
            });
        }
    }

    /// <summary>
    /// Ignored until forms metadata is loaded, which Sync sets to false while a first sync runs.
    /// </summary>
    private void NavigateToForms()
    {
        if (FormsMetadataLoaded)
        {
            ManagedTasksViewModel.CancellationTokenSource.Cancel();

            DashboardsSelected = false;

            FormsViewModel.StartLoadContent();

            if (SelectedForm.IsNone)
            {
                // Picks the first form whose status is not Complete. If all are complete, or
                // FormsViewModel is null, SelectedForm stays None.
                SelectedForm = FormsViewModel?.Forms.Filter(f => f.Model.Status != FormStatus.Complete).HeadOrNone() ?? None;
            }

            // Skips navigation when the forms page is already shown; content loading above still
            // starts.
            if (!FormsSelected)
            {
                NavigateTo<IFormsPage>();
            }
        }
    }

    /// <summary>
    /// Navigates before loading, so the page appears and the watermark updates while dashboard
    /// content loads in the background.
    /// </summary>
    private async void NavigateToDashboards()
    {
        ManagedTasksViewModel.CancellationTokenSource.Cancel();

        NavigateTo<IDashboardsPage>();
        
        OnPropertyChanged(nameof(ContextSearchWatermark));

        await DashboardsViewModel.StartLoadContentAsync();
    }

    /// <summary>
    /// Unlike dashboards, settings content is awaited before navigation, and the page is
    /// invalidated afterwards.
    /// </summary>
    private async void NavigateToSettings()
    {
        ManagedTasksViewModel.CancellationTokenSource.Cancel();

        await SettingsViewModel.LoadContent();
        NavigateTo<ISettingsPage>();
        SettingsViewModel.InvalidateAll();
    }

    /// <summary>
    /// Returns at once if a sync is running. The tuple carries an optional explicit sync type and
    /// what triggered the sync.
    /// </summary>
    private async void Sync((Option<SyncType> explicitSyncType, SyncTriggeredBy triggeredBy) parameters)
    {
        if (SyncInProgress) return;

        var (explicitSyncType, triggeredBy) = parameters;

        var (downloadLimit, featureLimitationApplied) = _featureService.GetItemDownloadLimitations();

        // When a download limitation applies, any sync not triggered by GetMore resets
        // ItemsDownloadLimit to 0 through a with-copy of the settings.
        if (featureLimitationApplied && triggeredBy != SyncTriggeredBy.GetMore)
        {
            var currentSettings = _settingsService.GetSettings();

            var updatedSettings = currentSettings with { ItemsDownloadLimit = 0 };

            await _settingsService.UpdateSettings(updatedSettings);
        }

        EventBus.Publish(new PermanentNotificationsRemovalRequested());
        EventBus.Publish(new SubmittedResponsesUploadNotificationsRemovalRequested());

        LogEnvironmentInformation();
        _attachmentDownloader.CancelAll();

        // The connection check comes after notifications are cleared and attachment downloads are
        // cancelled, so both still happen when the sync is refused.
        if (!_interopService.GetInternetConnectionState())
        {
            ShowNoInternetConnectionDialog();
            return;
        }

        if (TasksViewModel.SelectedTask != null)
        {
            TasksViewModel.SelectedTask = null;
        }

        // Opens the sync callout only if it is closed, passing whether the main window is active.
        if (!IsSyncCalloutOpened)
        {
            EventBus.Publish(new SyncCalloutStateChangeRequested(Application.Current.MainWindow.IsActive));
            OnPropertyChanged(nameof(MainProgressVisibility));
        }

        // Before the first sync (Synced false), these flags drop to false and forms navigation is
        // blocked. After that they stay true, and task definitions and forms are marked as loading
        // instead.
        TabsMetadataLoaded = Synced;
        TaskDefinitionsMetadataLoaded = Synced;
        FormsMetadataLoaded = Synced;

        if (Synced)
        {
            MarkTDsAsLoading();
            MarkFormsAsLoading();
        }

        // Resets the stage flags: upload starts at 0 percent, and the setting and download stages
        // return to their initial, not started, not completed state.
        SyncStage = SyncStages.Upload;
        SyncProgress = 0;
        UploadStageStarted = true;
        SyncSettingStageInitialState = true;
        DownloadStageInitialState = true;
        SyncSettingStageStarted = false;
        DownloadStageStarted = false;
        UploadStageCompleted = false;
        SyncSettingStageCompleted = false;
        DownloadStageCompleted = false;

        UIInvoke(() => FormsViewModel.OnPropertyChanged(nameof(UploadAllIsEnabled)));

        var lastSync = _userService.Sync;

        var settings = await _settingsService.GetSettingsAsync();

        // Only Some(Full) forces a full sync. Some(Incremental), some other type, or None all give
        // Incremental.
        var forceFullSync = explicitSyncType.Match(syncType => syncType == SyncType.Full, () => false);
        var syncType = forceFullSync ? SyncType.Full : SyncType.Incremental;

        // Saved column widths and order are cleared by writing empty arrays before each sync.
        settings = settings with
        {
            DataGridConfig = new DataGridConfig(System.Array.Empty<DataGridColumnResizeInfo>(), System.Array.Empty<DataGridColumnOrderInfo>())
        };

        await _settingsService.UpdateSettings(settings);

        var cts = new CancellationTokenSource();

        // Synchronize is not awaited, so Sync returns once the continuation is scheduled. Awaiting
        // t inside the continuation yields the sync info, or rethrows if Synchronize faulted.
        Synchronize(syncType, SyncSubTypeNone, triggeredBy: triggeredBy, cancellationTokenSource: cts).ContinueWith(async t =>
        {
            var syncInfo = await t;

            _analyticsService.TrackSyncEvent(syncInfo);

            // Stops here if logout began during the sync, so feature settings and views are not
            // refreshed for a leaving user.
            if (LogoutStarted)
            {
                return;
            }

            await _featureService.UpdateFeatureSettings(CancellationToken);

            CustomLinksViewModel.StartLoadingContent();

            await UIInvokeAsync(async () =>
            {
                //for first sync from main view, trigger refresh
                if (!SyncInProgress &&
                    Synced &&
                    SelectedForm == null &&
                    TasksViewModel.TaskDefinitions.Count > 0)
                {
                    await FormsViewModel?.RefreshData();
                    await TasksViewModel.LoadContentAsync(None, None);
                    await CustomLinksViewModel?.StartLoadingContent();
                }
            });
        });
    }

    /// <summary>
    /// Clears Loading and then decides whether the form counts as loaded. A Complete form is loaded
    /// outright. An unfinished form falls back to another Complete version with the same FormId:
    /// for example, an in-progress version 3 with a complete version 2 gets version 2 as its Model.
    /// Without a match the flags stay as they were. UpdateFormState runs in every case.
    /// </summary>
    private async Task UpdateFormLoadingState(IFormViewModel form)
    {
        form.Loading = false;

        if (Synced)
        {
            if (form.Model.Status == FormStatus.Complete)
            {
                form.ResourcesLoaded = true;
                form.DataModelsLoaded = true;
            }
            else
            {
                // Uses the default token, which is never cancelled, when CancellationTokenSource
                // is null.
                var formPrevVersions = await _formsService.GetAllForms(CancellationTokenSource?.Token ?? default);

                var prevVersionForm =
                    formPrevVersions.Where(a =>
                        a.FormId == form.Model.FormId && a.Status == FormStatus.Complete &&
                        a.Version != form.Model.Version).HeadOrNone();

                prevVersionForm.IfSome(prevVersionForm =>
                {
                    form.ResourcesLoaded = true;
                    form.DataModelsLoaded = true;
                    form.Model = prevVersionForm;

                    form.InvalidateAll();
                });
            }
        }

        form.UpdateFormState();
    }

    /// <summary>
    /// Has no await, so it runs MoveToDefaultPage synchronously and returns a completed task.
    /// </summary>
    private async Task NavigateToDefaultPage()
    {
        MoveToDefaultPage(false);
    }

    /// <summary>
    /// Command guard: sync is disabled while any sync, including upload-all, is running.
    /// </summary>
    private bool CanSync()
    {
        return !SyncInProgress;
    }

    /// <summary>
    /// Only publishes the request; the actual cancellation is done by its subscribers.
    /// </summary>
    private void RequestSyncCancellation()
    {
        EventBus.Publish(new SyncCancellationRequested());
    }

    /// <summary>
    /// Runs an upload-only sync and then refreshes. It is refused while a sync runs or when
    /// offline, like Sync.
    /// </summary>
    private async void UploadAll(Option<SyncSubType> syncSubType)
    {
        if (SyncInProgress) return;

        if (!_interopService.GetInternetConnectionState())
        {
            ShowNoInternetConnectionDialog();
            return;
        }

        EventBus.Publish(new SubmittedResponsesUploadNotificationsRemovalRequested());

        LogEnvironmentInformation();

        UploadAllProgress = 0;

        // Unlike Sync, this awaits Synchronize, so progress and the callout close only after the
        // upload ends.
        var syncInfo = await Synchronize(SyncType.UploadOnly, syncSubType: syncSubType, triggeredBy: SyncTriggeredBy.Default, cancellationTokenSource: new CancellationTokenSource());

        await UIInvokeAsync(async () =>
        {
            UploadAllProgress = 100;
            EventBus.Publish(new UploadAllCalloutStateChangeRequested(IsOpen: false));

            //for upload all canceled we still need to refresh data, since some submissions are still uploaded
            await FormsViewModel.RefreshData();

            EventBus.Publish(new UploadAllCompleted(syncInfo.SyncState));
            // Task reload is started but not awaited; invalidation and the notification do not
            // wait for it.
            TasksViewModel.LoadContentAsync(None, None).ConfigureAwait(false);

            InvalidateAll();

            // The callout notification is chosen from the final sync state.
            ShowUploadAllCalloutNotification(syncInfo.SyncState);
        });
    }

    private bool CanUploadAll()
    {
        return !SyncInProgress;
    }

    /// <summary>
    /// Asks for confirmation and then runs the same CancelSyncCommand as CancelSync. Any button
    /// other than POSITIVE does nothing.
    /// </summary>
    private void CancelUploadAll()
    {
        InvokeStopDialog(StopUploadAllDialogTitle, StopUploadAllDialogMessage,
            async buttonKind =>
            {
                if (buttonKind == CustomDialogButtonKind.POSITIVE)
                {
                    CancelSyncCommand.Execute(this);
                }
            });
    }

    /// <summary>
    /// Same confirmation flow as CancelUploadAll with sync-specific dialog texts.
    /// </summary>
    private void CancelSync()
    {
        InvokeStopDialog(StopSyncDialogTitle, StopSyncDialogMessage,
            async buttonKind =>
            {
                if (buttonKind == CustomDialogButtonKind.POSITIVE)
                {
                    CancelSyncCommand.Execute(this);
                }
            });
    }

    /// <summary>
    /// Custom links are loaded only when the panel opens, not when it closes.
    /// </summary>
    private void ToggleCustomLinksPanel()
    {
        CustomLinksPanelSelected = !CustomLinksPanelSelected;

        if (CustomLinksPanelSelected)
        {
            CustomLinksViewModel.StartLoadingContent();
        }
    }

    private void ToggleNavPane()
    {
        if (NavPaneShifted)
        {
            ShiftNavPane();
        }
        else
        {
            MinimizeNavPane();
        }
    }

    /// <summary>
    /// Null or empty text is ignored rather than clearing the search. The phrase is stored as
    /// typed, while the page's searchable receives text.WithoutDiacritics.
    /// </summary>
    private void ApplyContextSearch(string? text)
    {
        if (!string.IsNullOrEmpty(text) && CurrentPage is { } page)
        {
            SearchService.ContextSearchPhrase = text;

            if (page.DataContext is ISearchable searchable)
            {
                searchable.Apply(text.WithoutDiacritics);
            }
        }
    }

    /// <summary>
    /// The stored phrase is cleared even when no page is current.
    /// </summary>
    private void ClearContextSearch()
    {
        SearchService.ContextSearchPhrase = null;

        if (CurrentPage is { } page)
        {
            if (page.DataContext is ISearchable searchable)
            {
                searchable.Clear();
            }
        }
    }

    /// <summary>
    /// Awaits the subscribers of the reset request rather than only publishing it.
    /// </summary>
    private async Task ResetAppLogPortion()
    {
        await EventBus.PublishAndWait(new AppLogPortionResetRequested());
    }

    /// <summary>
    /// Sync settings are loaded before sync data, in this order.
    /// </summary>
    private async Task LoadSyncData()
    {
        await _userService.LoadSyncSettings();
        await _userService.LoadSync();
    }

    /// <summary>
    /// Sets LogoutStarted first so a running sync's continuation stops. During voting, logout is
    /// deferred until an AppStateChanged event reports a non-voting state, with the subscription
    /// scoped to UserContext.
    /// </summary>
    private async Task OnLogoutByUnauthorizedRequested(LogoutByUnauthorizedRequested @event)
    {
        LogoutStarted = true;

        if (_navigationService.CurrentAppState.IsVotingState)
        {
            EventBus.Subscribe<AppStateChanged>(DoLogoutOnAppStateChanged, @event => !@event.NewState.IsVotingState,
                scope: UserContext);
        }
        else
        {
            DoLogout();
        }
    }

    private void DoLogoutOnAppStateChanged(AppStateChanged @event)
        => DoLogout();

    /// <summary>
    /// Removes the input hook on the UI thread and closes forced dialogs. If voting is active, it
    /// asks for save-and-exit and polls every 100 ms until voting ends, with no time limit, then
    /// logs out and shows the warning.
    /// </summary>
    private async Task OnForceLogoutByUserInactivityRequested(ForceLogoutByUserInactivityRequested @event)
    {
        UIInvoke(() => InputManager.Current.PreProcessInput -= PreProcessInput);

        EventBus.Publish(new ForcedDialogsCloseRequested());

        if (_navigationService.CurrentAppState.IsVotingState)
        {
            EventBus.Publish(new VotingSaveAndExitRequested());

            while (_navigationService.CurrentAppState.IsVotingState)
            {
                await Task.Delay(100);
            }
        }

        DoLogout();

        ShowForceLogoutWarningDialog();
    }

    /// <summary>
    /// Same unsubscription as in the inactivity handler, but without dispatching to the UI thread.
    /// </summary>
    private void UnsubscribePreProcessInput() =>
        InputManager.Current.PreProcessInput -= PreProcessInput;

    /// <summary>
    /// Event guard: select-all is refused during voting; the event itself is not inspected.
    /// </summary>
    private bool CanSelectAllTasks(SelectAllTasksRequested @event) =>
        !_navigationService.CurrentAppState.IsVotingState;

    /// <summary>
    /// Same voting-state guard for clearing the selection.
    /// </summary>
    private bool CanClearTasksSelection(ClearTasksSelectionRequested @event) =>
        !_navigationService.CurrentAppState.IsVotingState;

    private void RaiseAppInitialNavigationCompleted() =>
        EventBus.Publish(new AppInitialNavigationCompleted());

    /// <summary>
    /// With a form selected, the watermark is the search-in label followed by the form title;
    /// otherwise it is the plain search label.
    /// </summary>
    private string GetContextSearchWatermark() =>
        SelectedForm.Match(
            formVM => GetResource("TopToolBar.SearchInLabel") + " " + formVM.Title,
            () => GetResource("TopToolBar.SearchLabel"));
}
