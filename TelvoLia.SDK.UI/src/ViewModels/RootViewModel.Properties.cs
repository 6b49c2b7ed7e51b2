/*
 * Holds the root view model's bindable state: flags and progress for the sync and upload stages,
 * callout visibility, counts of items not yet uploaded, command slots, and helpers for navigating
 * between pages. Most setters store a backing field and raise OnPropertyChanged, and some also
 * raise notices for the computed properties that read them. The computed properties mostly read
 * the sync service's in-progress flag and its sync type, and treat an UploadOnly sync as a
 * background sync. Navigation goes through the root frame navigation service, and callouts are
 * added to _calloutNotificationsQueue.
 */
using Autofac;
using LanguageExt;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Core;
using NetSparkle;
using Newtonsoft.Json;
using ToastNotifications.Messages;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.UI.Behaviors;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Views.Pages;
using TelvoLia.SDK.UI.Views.Pages.Forms;
using TelvoLia.SDK.UI.Views.Pages.Tasks;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.CommonDialogs;
using TelvoLia.SDK.UI.ViewModels.Dashboards;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{

    /// <summary>
    /// Setting true also clears SyncSettingStageInitialState, before the flag is stored. Setting
    /// false leaves the initial-state flag as it is.
    /// </summary>
    public bool SyncSettingStageStarted
    {
        get => _syncSettingsStageStarted;
        set
        {
            if (value == true)
                SyncSettingStageInitialState = false;

            _syncSettingsStageStarted = value;
            OnPropertyChanged(nameof(SyncSettingStageStarted));
        }
    }

    /// <summary>
    /// Works like SyncSettingStageStarted: setting true clears DownloadStageInitialState, and
    /// setting false leaves that flag alone.
    /// </summary>
    public bool DownloadStageStarted
    {
        get => _downloadStageStarted;
        set
        {
            if (value == true)
                DownloadStageInitialState = false;

            _downloadStageStarted = value;
            OnPropertyChanged(nameof(DownloadStageStarted));
        }
    }


    public bool LogoutStarted
    {
        get => _logoutStarted;
        set
        {
            _logoutStarted = value;
            OnPropertyChanged(nameof(LogoutStarted));
        }
    }

    public bool SyncSettingStageInitialState
    {
        get => _syncSettingsStageInitialState;
        set
        {
            _syncSettingsStageInitialState = value;
            OnPropertyChanged(nameof(SyncSettingStageInitialState));
        }
    }

    public bool DownloadStageInitialState
    { get => _downloadStageInitialState;
        set
        {
            _downloadStageInitialState = value;
            OnPropertyChanged(nameof(DownloadStageInitialState));
        }
    }

    public bool UploadStageCompleted
    {
        get => _uploadStageCompleted;
        set
        {
            _uploadStageCompleted = value;
            OnPropertyChanged(nameof(UploadStageCompleted));
        }
    }

    public bool SyncSettingStageCompleted
    {
        get => _syncSettingsStageCompleted;
        set
        {
            _syncSettingsStageCompleted = value;
            OnPropertyChanged(nameof(SyncSettingStageCompleted));
        }
    }

    public bool DownloadStageCompleted
    {
        get => _downloadStageCompleted;
        set
        {
            _downloadStageCompleted = value;
            OnPropertyChanged(nameof(DownloadStageCompleted));
        }
    }

    /// <summary>
    /// The value is stored as given, with no clamping to a percentage range.
    /// </summary>
    public int UploadAllProgress
    {
        get => _uploadAllProgress;
        set
        {
            _uploadAllProgress = value;
            OnPropertyChanged(nameof(UploadAllProgress));
        }
    }

    public int SyncProgress
    {
        get => _syncProgress;
        set
        {
            _syncProgress = value;
            OnPropertyChanged(nameof(SyncProgress));
        }
    }

    public string UploadAllStage
    {
        get => _uploadAllStage;
        set
        {
            _uploadAllStage = value;
            OnPropertyChanged(nameof(UploadAllStage));
        }
    }

    public SyncStages SyncStage
    {
        get => _syncStage;
        set
        {
            _syncStage = value;
            OnPropertyChanged(nameof(SyncStage));
        }
    }

    public string SyncSubStage
    {
        get => _syncSubStage;
        set
        {
            _syncSubStage = value;
            OnPropertyChanged(nameof(SyncSubStage));
        }
    }

    /// <summary>
    /// Returns null when no callout is current. This getter raises no change notice of its own.
    /// </summary>
    public ImageSource CalloutImage => _currentCalloutNotification?.Image;

    /// <summary>
    /// Also notifies the window-state variant, because that property is derived from this flag.
    /// </summary>
    public bool UploadAllCalloutNotificationVisibility
    {
        get => _uploadAllCalloutNotificationVisibility;
        set
        {
            _uploadAllCalloutNotificationVisibility = value;
            OnPropertyChanged(nameof(UploadAllCalloutNotificationVisibility));
            OnPropertyChanged(nameof(UploadAllCalloutNotificationVisibilityAccordingToWindowState));
        }
    }

    /// <summary>
    /// True only when the flag is set and the main window is not minimized. Minimizing or restoring
    /// the window does not raise a notice through this property.
    /// </summary>
    public bool UploadAllCalloutNotificationVisibilityAccordingToWindowState => UploadAllCalloutNotificationVisibility && CalloutMayBeShown();

    /// <summary>
    /// Raises notices for this flag, its window-state variant and MainProgressVisibility.
    /// </summary>
    public bool SyncCalloutNotificationVisibility
    {
        get => _syncCalloutNotificationVisibility;
        set
        {
            _syncCalloutNotificationVisibility = value;
            OnPropertyChanged(nameof(SyncCalloutNotificationVisibility));
            OnPropertyChanged(nameof(SyncCalloutNotificationVisibilityAccordingToWindowState));
            OnPropertyChanged(nameof(MainProgressVisibility));
        }
    }

    /// <summary>
    /// The sync icon hides during a background sync, meaning an upload-only one, and also whenever the failed or cancelled marker is showing.
    /// </summary>
    public bool SyncImageVisible => (!SyncInProgress || _syncService.Context.SyncType != SyncType.UploadOnly) && !SyncNotSucceedVisibility;

    /// <summary>
    /// A sync must not be running, and the user service's last sync must be Failed or Canceled.
    /// When no sync is recorded, the result is false.
    /// </summary>
    public bool SyncNotSucceedVisibility => !SyncInProgress && _userService.Sync.Match(sync => sync.State is SyncState.Failed or SyncState.Canceled, () => false);

    /// <summary>
    /// The main progress bar is for background (upload-only) syncs only, and it gives way to the sync callout
    /// while that callout is open.
    /// </summary>
    public bool MainProgressVisibility => SyncInProgress && _syncService.Context.SyncType == SyncType.UploadOnly && !IsSyncCalloutOpened;

    public bool SyncCalloutNotificationVisibilityAccordingToWindowState => SyncCalloutNotificationVisibility && CalloutMayBeShown();

    /// <summary>
    /// Reads Application.Current.MainWindow on every call, so the main window must exist. WPF
    /// allows this read only from the UI thread. A Maximized or Normal window gives true, and a
    /// Minimized window gives false.
    /// </summary>
    public bool CalloutMayBeShown() => Application.Current.MainWindow.WindowState != WindowState.Minimized;

    public string CalloutNotificationMessage
    {
        get => _calloutNotificationMessage;
        set
        {
            _calloutNotificationMessage = value;
            OnPropertyChanged(nameof(CalloutNotificationMessage));
        }
    }


    /// <summary>
    /// This is a plain auto-property, so setting it from code raises no change notice to bindings.
    /// </summary>
    public bool IsTasksCollapsed { get; set; }

    public bool IsFormsCollapsed { get; set; }

    /// <summary>
    /// The setter publishes TasksViewStateChanged with the new value and refreshes
    /// IsFilterByTextSupport. It does this on every set, even when the value has not changed.
    /// </summary>
    public bool IsTeamTasksSelected
    {
        get => _isTeamTasksSelected;
        set
        {
            _isTeamTasksSelected = value;
            OnPropertyChanged(nameof(IsTeamTasksSelected));
            OnPropertyChanged(nameof(IsFilterByTextSupport));
            EventBus.Publish(new TasksViewStateChanged(_isTeamTasksSelected));
        }
    }

    public string ContextSearchWatermark => GetContextSearchWatermark();

    /// <summary>
    /// Uses the same order as NavigateToInitialPage: Tasks, then Forms, then the blank page.
    /// </summary>
    public IPage InitialPage => TasksTabVisible ? TasksPage : FormsTabVisible ? FormsPage : _blankPage;

    /// <summary>
    /// Opens Tasks if that tab is visible, else Forms, else the blank page, the same order
    /// InitialPage uses. Each route clears the deep-link flag once navigation completes, announces
    /// that the initial navigation is done (a start-up deep link then runs) and keeps the current
    /// search state.
    /// </summary>
    public void NavigateToInitialPage()
    {
        // The deep-link flag is cleared before the completion event is raised, so handlers of that
        // event see it as false.
        var onNavigationCompleted = Some<Action>(() => { IsDeepLinkExecutionInProgress = false; RaiseAppInitialNavigationCompleted(); });
        switch (TasksTabVisible)
        {
            case true:
                NavigateTo<ITasksPage>(onNavigationCompleted, false);
                break;
            default:
                // The returned page is discarded, because a conditional expression cannot stand
                // alone as a statement.
                _ = FormsTabVisible ? NavigateTo<IFormsPage>(onNavigationCompleted, false) : NavigateTo<IBlankPage>(onNavigationCompleted, false);
                break;
        }
    }

    public string CurrentPageTitle
    {
        get => _currentPageTitle;
        set
        {
            _currentPageTitle = value;
            OnPropertyChanged(nameof(CurrentPageTitle));
        }
    }

    public IFormsPage FormsPage { get; }

    public ITasksPage TasksPage { get; }

    /// <summary>
    /// Takes the responses of all forms, counts those not uploaded, and subtracts the response
    /// uploader's count. For example, 5 not uploaded with 2 queued gives 3. If FormsViewModel is
    /// null, the lifted subtraction is null, and ?? turns it into 0.
    /// </summary>
    public int NonUploadedResponsesCount => FormsViewModel?.Forms.ToArray().Bind(a
        => a.Responses).Filter(a
        => a.Model.Uploaded == false).Count() - _responseUploader.Count ?? 0;

    /// <summary>
    /// Counts the modified tasks, where a null task counts as unmodified, then subtracts the task
    /// uploader's count. A null TasksViewModel gives 0.
    /// </summary>
    public int NonUploadedTasksCount => TasksViewModel?.Tasks.ToArray().Filter(a => a?.IsModified ?? false).Count() - _taskUploader.Count ?? 0;

    /// <summary>
    /// Bulk task actions always disable upload-all. During a sync it stays enabled only for the
    /// foreground (not upload-only) sync; otherwise it needs at least one non-uploaded response or task.
    /// </summary>
    public bool UploadAllIsEnabled => TasksViewModel.BulkActionsViewModel.ActionsInProgress ? false : SyncInProgress ? _syncService.Context.SyncType != SyncType.UploadOnly : NonUploadedResponsesCount > 0 || NonUploadedTasksCount > 0;

    /// <summary>
    /// The counter is hidden during any sync, even when the count is above zero.
    /// </summary>
    public bool NotUploadedItemsCounterVisible => NotUploadedItemsCount > 0 && !SyncInProgress;

    /// <summary>
    /// This sum drives both the counter and its visibility.
    /// </summary>
    public int NotUploadedItemsCount => NonUploadedResponsesCount + NonUploadedTasksCount;

    /// <summary>
    /// Sync can start when nothing is running, or when only an upload-only sync is running. It
    /// stays disabled while bulk task actions run. Example: a foreground sync in progress gives
    /// false.
    /// </summary>
    public bool SyncIsEnabled => (!_syncService.IsSyncInProgress || _syncService.Context.SyncType == SyncType.UploadOnly) && !TasksViewModel.BulkActionsViewModel.ActionsInProgress;

    public bool SyncInProgress => _syncService.IsSyncInProgress;

    /// <summary>
    /// True only while a background (upload-only) sync runs.
    /// </summary>
    public bool SyncAnimationInProgress => _syncService.IsSyncInProgress && _syncService.Context.SyncType == SyncType.UploadOnly;

    /// <summary>
    /// Only this class can set the flag, and every change is logged at verbose level.
    /// </summary>
    public bool IsDeepLinkExecutionInProgress
    {
        get => _isDeepLinkExecutionInProgress;

        private set
        {
            _isDeepLinkExecutionInProgress = value;
            OnPropertyChanged(nameof(IsDeepLinkExecutionInProgress));
            Logger.Verbose($"{nameof(IsDeepLinkExecutionInProgress)} => {value}");
        }
    }

    /// <summary>
    /// CurrentContent must be an IPage whose DataContext is ISearchable. During a sync, filtering
    /// also needs the searchable to allow searching while syncing.
    /// </summary>
    public bool IsFilterByTextSupport => CurrentPage is IPage page && page.DataContext is ISearchable searchable && (!SyncInProgress || searchable.SearchAvailableDuringSync);

    public ICommand StartFormCommand { get; }

    public ICommand LogoutCommand { get; }

    public ICommand ToggleMyTasksList { get; set; }

    public ICommand ToggleFormsList { get; set; }

    public ICommand NavigateToTasksCommand { get; set; }

    public ICommand SwitchToTeamTasksCommand { get; set; }

    public ICommand SwitchToMyTasksCommand { get; set; }

    public ICommand NavigateToFormsCommand { get; set; }

    public ICommand NavigateToDashboardsCommand { get; set; }

    public ICommand NavigateToSettingsCommand { get; set; }

    public ICommand ToggleCustomLinksVisisbilityCommand { get; set; }

    public ICommand StartSyncCommand { get; set; }

    public ICommand CancelSyncCommand { get; set; }

    public ICommand UploadAllCommand { get; }

    public ICommand ShowStopUploadAllDialogCommand { get; set; }

    public ICommand ShowStopSyncDialogCommand { get; set; }

    public ICommand ToggleNavpaneShiftCommand { get; set; }

    public ICommand HelpCommand { get; set; }

    public ICommand ContextSearchCommand { get; set; }

    public ICommand ContextSearchClearCommand { get; set; }

    /// <summary>
    /// Shown when at least one form exists, or a task definition allows creating tasks.
    /// </summary>
    public bool StartFormButtonVisible => FormsViewModel.Forms.Any() || TasksViewModel.TaskDefinitions.Any(td => td.Model.CreateTask);

    /// <summary>
    /// With no sync, the button is always enabled. During a sync, the forms and the task
    /// definitions that can create tasks must add up to more than one. For example, 1 form plus 1
    /// definition gives 2, which is enabled; a single item alone is disabled.
    /// </summary>
    public bool StartFormButtonEnabled => !SyncInProgress || FormsViewModel.Forms.Cast<IViewModelBase>().Append(TasksViewModel.TaskDefinitions.Filter(td => td.Model.CreateTask).Cast<IViewModelBase>()).Count() > 1;

    public object CurrentContent { get; set; }

    /// <summary>
    /// This is null when CurrentContent is not a page, and the properties that depend on the page
    /// then fall back to false or None.
    /// </summary>
    public IPage CurrentPage => CurrentContent as IPage;

    /// <summary>
    /// The private setter raises no change notice.
    /// </summary>
    public bool IsSyncCalloutOpened { get; private set; }

    /// <summary>
    /// Team tasks use ManagedTasksViewModel, and My Tasks uses TasksViewModel.
    /// </summary>
    public ITasksViewModel CurrentTasksViewModel => IsTeamTasksSelected ? ManagedTasksViewModel : TasksViewModel;

    public ISearchService SearchService { get; }

    /// <summary>
    /// The callback handed to the root frame service first refreshes the search-related bindings,
    /// then runs the caller's optional action.
    /// </summary>
    public IPage NavigateTo<TPage>(Option<Action> onNavigationCompleted = default, bool clearSearchIfAvailable = true) where TPage : IPage
    {
        var page = _rootFrameNavigationService.NavigateTo<TPage>(Some<Action>(() =>
        {
            OnPropertyChanged(nameof(IsFilterByTextSupport));
            OnPropertyChanged(nameof(ContextSearchWatermark));
            onNavigationCompleted.IfSome(action => action());
        }));

        // The context search phrase is reset on every navigation. clearSearchIfAvailable only
        // controls whether the page's own searchable view model is cleared as well.
        SearchService.ContextSearchPhrase = null;

        if (clearSearchIfAvailable && page.DataContext is ISearchable searchable)
            searchable.Clear();

        // The title is taken from the page the service returned, without waiting for the
        // completion callback.
        CurrentPageTitle = page.Title;

        // Forces a full blocking garbage collection on every navigation.
        GC.Collect();

        return page;
    }

    /// <summary>
    /// A tasks page maps to MyTasks only when the selected definition's id is exactly -1. A null
    /// selection compares unequal to -1 and so maps to TaskDefinition. Any other page type throws,
    /// and a null page reaches the discard arm, where GetType throws.
    /// </summary>
    private void UpdateAppState(IPage page) => _navigationService.CurrentAppState = page switch
    {
        ITasksPage => SelectedTaskDefinition?.TaskDefinitionId != -1L ? AppState.TaskDefinition : AppState.MyTasks,
        IFormsPage => SelectedForm == null ? AppState.Forms : AppState.Form,
        ISettingsPage => AppState.Settings,
        IBlankPage => AppState.Default,
        _ => throw new ArgumentException($"{page.GetType()} - unsupported page type")
    };

    /// <summary>
    /// Builds the stop request and shows it through CustomDialog. The action receives the kind of
    /// button that was pressed.
    /// </summary>
    private void InvokeStopDialog(string title, string message, Func<CustomDialogButtonKind, Task> action) => new CustomDialog(EventBus, GetStopUploadOrSyncDialogRequest(title, message), action).ShowDialogEx();

    /// <summary>
    /// The positive button takes its label from a resource key, and the cancel button comes from
    /// the shared extension.
    /// </summary>
    private CustomDialogRequest GetStopUploadOrSyncDialogRequest(string title, string message) => new(title, message, new[]
    {
        new CustomDialogButton(CustomDialogButtonKind.POSITIVE, ResourceHandler.GetResource<string>("Upload.StopUploadOrSyncDialog.StopButtonLabel"), true),
        CustomDialogButtonExtensions.GetCancelButton()
    });

    /// <summary>
    /// Only Succeeded, Failed and Canceled queue a callout. Any other state
    /// shows nothing, and every callout stays up for 5000 ms.
    /// </summary>
    private void ShowSyncCalloutNotification(SyncState syncState)
    {
        switch (syncState)
        {
            case SyncState.Succeeded:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.Sync, SyncSuccessMessage, lifetime: 5000, imageResourceName: "calloutSyncSuccessDrawingImage"));
                break;
            case SyncState.Failed:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.Sync, SyncFailMessage, lifetime: 5000, imageResourceName: "calloutSyncErrorDrawingImage"));
                break;
            case SyncState.Canceled:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.Sync, SyncCancelMessage, lifetime: 5000, imageResourceName: "calloutSyncErrorDrawingImage"));
                break;
        }
    }

    /// <summary>
    /// Mirrors ShowSyncCalloutNotification for the UploadAll target. The failed and cancelled
    /// callouts reuse the sync error image.
    /// </summary>
    private void ShowUploadAllCalloutNotification(SyncState syncState)
    {
        switch (syncState)
        {
            case SyncState.Succeeded:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.UploadAll, UploadAllSuccessMessage, lifetime: 5000, imageResourceName: "calloutUploadAllSuccessDrawingImage"));
                break;
            case SyncState.Failed:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.UploadAll, UploadAllFailMessage, lifetime: 5000, imageResourceName: "calloutSyncErrorDrawingImage"));
                break;
            case SyncState.Canceled:
                _calloutNotificationsQueue.Enqueue(new CalloutNotificationContext(CalloutNotificationTarget.UploadAll, UploadAllCancelMessage, lifetime: 5000, imageResourceName: "calloutSyncErrorDrawingImage"));
                break;
        }
    }


    /// <summary>
    /// Returns None unless a tasks page is current. Otherwise it picks the team view model or the
    /// personal view model, using the same rule as CurrentTasksViewModel.
    /// </summary>
    public Option<ITasksViewModel> GetActiveTasksViewModel() => CurrentPage switch
    {
        ITasksPage => IsTeamTasksSelected ? Some<ITasksViewModel>(ManagedTasksViewModel) : Some<ITasksViewModel>(TasksViewModel),
        _ => None
    };

    /// <summary>
    /// Nothing awaits here, so the task completes synchronously. The start-up deep link is handled
    /// only when the deep-link service holds no sequence, and it is processed through UIInvoke.
    /// </summary>
    public async Task ProcessDeepLink()
    {
        _deepLinkService.DeepLinkSequence.Match(
            Some: deepLinkSequence => { },
            None: () => { _startupParameters.DeepLink.IfSome(deepLink => UIInvoke(() => _deepLinkService.ProcessDeepLink(deepLink))); });
    }

    public void UpdateNavPaneContentMaxHeight(double newHeight)
    {
        // Each visible tab adds 48 to a base of 228. With both tabs visible, that is 324, so a
        // height of 800 leaves 476. A height below the fixed rows gives a negative maximum.
        NavPaneFixedRowsHeight = (TasksTabVisible ? 48 : 0) + (FormsTabVisible ? 48 : 0) + 228;
        NavPaneContentMaxHeight = newHeight - NavPaneFixedRowsHeight;
    }

    /// <summary>
    /// Publishes the brand manager's app color and logo image.
    /// </summary>
    public void NotifyBrandChanged() => EventBus.Publish(new BrandChanged(_brandingManager.AppColor, _brandingManager.LogoImage));

    /// <summary>
    /// Each call adds the handler again, so calling this twice runs PreProcessInput twice per
    /// input.
    /// </summary>
    private void SubscribeToPreProcessInput() => InputManager.Current.PreProcessInput += PreProcessInput;

    /// <summary>
    /// Uses the view model's CancellationToken, so cancelling it stops the refresh.
    /// </summary>
    private async Task RefreshFeatureSettings()
    {
        await _featureService.UpdateFeatureSettings(CancellationToken);
    }

    private void PublishStartFormRequested() => EventBus.Publish(new StartFormRequested());

    /// <summary>
    /// The panel expands or collapses first. With no selection, it selects AllTasksTD, which is
    /// null when TasksViewModel is null. Otherwise it navigates to the tasks page, clearing search,
    /// and then requests a list refresh.
    /// </summary>
    private void OnToggleMyTasksList()
    {
        TasksExpanded = !TasksExpanded;

        if (SelectedTaskDefinition == null)
            SelectedTaskDefinition = TasksViewModel?.AllTasksTD;
        else
        {
            NavigateTo<ITasksPage>();
            EventBus.Publish(new TDListRefreshRequested());
        }
    }
}
