/*
 * Acts as the application shell's root view model after sign-in: it holds the services and child
 * view models, wires the commands, and reacts to input and sync events. Sync requests come in
 * through StartSyncCommand or a SyncRequested event. Synchronize builds a fresh sync context from
 * the stored services and hands it to the sync service. A finished sync comes back as a
 * SyncStateChanged event, which reloads the lists. Mouse and keyboard input restarts the
 * forced-logout timer. The nav pane has three layouts, each set by one method that writes all four
 * pane properties together.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.Common;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Timers;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels;

public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    /// <summary>
    /// These callout and dialog texts are expression-bodied, so each read fetches the string from
    /// the resource handler again instead of caching it.
    /// </summary>
    private static string SyncSuccessMessage => ResourceHandler.GetResource<string>("Tasks.SyncCallout.SyncSuccessMessage");
    private static string SyncFailMessage => ResourceHandler.GetResource<string>("Tasks.SyncCallout.SyncFailMessage");
    private static string SyncCancelMessage => ResourceHandler.GetResource<string>("Tasks.SyncCallout.SyncCancelMessage");
    private static string UploadAllSuccessMessage => ResourceHandler.GetResource<string>("Upload.UploadAllSuccessMessage");
    private static string UploadAllFailMessage => ResourceHandler.GetResource<string>("Upload.UploadAllFailMessage");
    private static string UploadAllCancelMessage => ResourceHandler.GetResource<string>("Upload.UploadAllCancelMessage");
    private static string StopUploadAllDialogTitle => ResourceHandler.GetResource<string>("Upload.StopUploadAllDialogTitle");
    private static string StopUploadAllDialogMessage => ResourceHandler.GetResource<string>("Upload.StopUploadAllDialogMessage");
    private static string StopSyncDialogTitle => ResourceHandler.GetResource<string>("Tasks.SyncCallout.StopSyncDialogTitle");
    private static string StopSyncDialogMessage => ResourceHandler.GetResource<string>("Tasks.SyncCallout.StopSyncDialogMessage");
    /// <summary>
    /// Callout contexts wait here in a thread-safe queue, so code on any thread can add one without
    /// locking; the current callout and the time it appeared are kept in
    /// _currentCalloutNotification and _calloutNotificationShowStarted.
    /// </summary>
    ConcurrentQueue<CalloutNotificationContext> _calloutNotificationsQueue = new ConcurrentQueue<CalloutNotificationContext>();

    /// <summary>
    /// Evaluated on every read, so the answer follows the feature service's current list rather
    /// than a value captured at construction.
    /// </summary>
    public bool ForceFullSyncAsSingleActionFeatureAvailable {
        get {
            return _featureService.IsFeatureAvaiable(AppFeatures.fullsync_action_windows_opx283);
        }
    }

    /// <summary>
    /// Runs one sync from start to finish and returns the sync service's SyncInfo;
    /// ResetAppLogPortion and LoadSyncData are passed to the service as callbacks.
    /// </summary>
    private async Task<SyncInfo> Synchronize(SyncType syncType, Option<SyncSubType> syncSubType,
            SyncTriggeredBy triggeredBy, CancellationTokenSource cancellationTokenSource)
    {
        var syncContext = CreateSyncContext(UserContext, EventBus, Logger, syncType, triggeredBy, cancellationTokenSource);

        // Any sync run clears the after-login flag, so the constructor's forced first sync is
        // treated as done once a sync has started.
        _userService.ForcedSyncAfterLogin = false;

        return await _syncService.Run(syncContext, syncSubType, ResetAppLogPortion, LoadSyncData);
    }

    /// <summary>
    /// Each sync gets a new context built from the current account's access token, the storage
    /// managers, the downloader and the uploaders, so a token or account that changes between syncs
    /// is picked up next time.
    /// </summary>
    private ISyncContext CreateSyncContext(IUserContext userContext, IEventBus eventBus, ILogger logger, SyncType syncType, SyncTriggeredBy triggeredBy, CancellationTokenSource cancellationTokenSource)
    {
        var c = new SyncContext(syncType, triggeredBy, eventBus, _apiGW, _userService.Account.AccessToken,
                _settingsService, _dal, _fileManager, _featureService, _storageManager, _dmStorageManager,
                cancellationTokenSource, _attachmentDownloader, _responseUploader, _taskUploader, _logUploader, _logStorageRoot.Value,
                _answersService, _userService.Account, logger, WinApiImports.DeviceId);

        // A user with no stored sync settings gets a default SyncSettings instance, so the context
        // always has settings.
        c.SetSyncSettings(_userService.SyncSettings.Match(a => a, () => new SyncSettings()));

        return c;
    }

    /// <summary>
    /// Clears the bulk-action selection in both the own-tasks and the team-tasks lists; each
    /// command gets its own bulk-actions view model as the parameter.
    /// </summary>
    private void ResetBulkActionsSelection()
    {
        TasksViewModel.BulkActionsViewModel.ClearSelectionCommand.Execute(TasksViewModel.BulkActionsViewModel);
        ManagedTasksViewModel.BulkActionsViewModel.ClearSelectionCommand.Execute(ManagedTasksViewModel.BulkActionsViewModel);
    }

    private void ShowNewFetureNotificationsAndUserFeedbacks()
    {
        ShowBulkActionsNotificationAndFeedback();
    }
    /// <summary>
    /// Two independent one-time prompts are handled here: the new-feature notice and the feedback
    /// request; each has its own shown-flag in the interop service.
    /// </summary>
    private void ShowBulkActionsNotificationAndFeedback()
    {
        if (!_interopService.IsBulkActionsFeatureNotificationShown())
        {
            // The flag is set before the notification is published, so a later call will not
            // publish it again even if this one is still on screen.
            _interopService.SetBulkActionsFeatureNotificationShown();
            _analyticsService.TrackBulkActionsNewFeatureNotification();

            EventBus.Publish(new PositiveNotificationWithHyperlinkRequested(
                NotificationTypes.NewFeatureNotification,
                Header: GetResource("BulkActionsFeatureNotificationHeader"),
                Text: GetResource("BulkActionsFeatureNotificationText"),
                HyperlinkText: GetResource("BulkActionsFeatureNotificationHyperlinkText"),
                Hyperlink: "https://help.docs.example/hc/latest/?contextKey=bulk-actions-windows&version=latest"));
        }

        // The feedback prompt waits until bulk actions have been used at least once. With a usage
        // count of 0, nothing is marked, and the check repeats on the next call.
        if (!_interopService.IsBulkActionsFeedbackNotificationShown())
        {
            var bulkActionsUsageCount = _interopService.GetBulkActionsUsageCount();

            if (bulkActionsUsageCount > 0)
            {
                _interopService.SetBulkActionsFeedbackNotificationShown();

                EventBus.Publish(new PositiveNotificationWithHyperlinkRequested(
                    NotificationTypes.UserFeedbackRequested,
                    Header: GetResource("BulkActionsFeeadbackHeader"),
                    Text: GetResource("BulkActionsFeeadbackText"),
                    HyperlinkText: GetResource("BulkActionsFeeadbackHyperlinkText"),
                    Hyperlink: "https://survey.docs.example/f/feedback/"));
            }
        }
    }

    /// <summary>
    /// These helpers give callers the empty sub-type and the default tuple that StartSyncCommand
    /// takes: no explicit sync type, triggered by Default.
    /// </summary>
    public Option<SyncSubType> SyncSubTypeNone => Option<SyncSubType>.None;
    public static (Option<SyncType> Type, SyncTriggeredBy TrigerredBy) DefaultSyncType => (Option<SyncType>.None, SyncTriggeredBy.Default);

    /// <summary>
    /// Runs before WPF handles each input and decides whether the input counts as user activity for
    /// the forced-logout timer.
    /// </summary>
    private void PreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        // Switch arms are tried in order. In WPF, both focus-event types derive from
        // KeyboardEventArgs, so they must come before the KeyboardEventArgs arm; otherwise a focus
        // change would count as activity.
        var restartLoginTimer = e.StagingItem.Input switch
        {
            MouseButtonEventArgs => true,
            MouseWheelEventArgs => true,
            KeyboardFocusChangedEventArgs => false,
            KeyboardInputProviderAcquireFocusEventArgs => false,
            KeyboardEventArgs => true,
            _ => false
        };

        // Input only counts while the application window is active, so background events do not
        // keep the session alive.
        if (restartLoginTimer && WinApiImports.IsApplicationActive())
        {
            // The running timer is disposed before a replacement is made. Two countdowns therefore
            // never run side by side.
            _loginExpirationTimer?.Dispose();
            // An expiration of 0 or less leaves no timer running after the dispose, which turns
            // inactivity logout off until a positive value is set.
            if (_logoutExpiration > 0)
            {
                _loginExpirationTimer = new ForceLogoutTimer(EventBus, 1000, _logoutExpiration);
            }
        }
    }

    /// <summary>
    /// The logout command must run on the UI thread, so it is marshalled there; true is the
    /// parameter it receives.
    /// </summary>
    private void DoLogout() => UIInvoke(() => LogoutCommand.Execute(true));

    /// <summary>
    /// Shows the tasks page with All Tasks selected in both lists. The second argument is true only
    /// for the list that `managed` names: the team list when managed is true, the own list
    /// otherwise.
    /// </summary>
    private async Task NavigateToTasks(bool managed)
    {
        DashboardsSelected = false;
        IsTeamTasksSelected = false;
        await TasksViewModel.SetSelectedTaskDefinition(TasksViewModel.AllTasksTD, !managed);
        await ManagedTasksViewModel.SetSelectedTaskDefinition(TasksViewModel.AllTasksTD, managed);
        NavigateTo<ITasksPage>();
        // The refresh request and the selection-changed event are published after navigation,
        // carrying the All Tasks definition id.
        EventBus.Publish(new TDListRefreshRequested());
        EventBus.Publish(new SelectedTaskDefinitionChanged(TasksViewModel.AllTasksTD.TaskDefinitionId));
    }

    /// <summary>
    /// Settings are read before switching to the UI thread, so the awaited call does not block the
    /// dispatcher.
    /// </summary>
    private async Task SwitchToTeamTasks(bool invokedByDeepLink)
    {
        var settings = await _settingsService.GetSettingsAsync();

        await UIInvoke(() =>
        {
            // Only an offline deep link empties the team list first; with no connection it cannot
            // be refreshed, so stale rows would otherwise stay visible.
            if (invokedByDeepLink)
                if (!_interopService.GetInternetConnectionState())
                    ManagedTasksViewModel.Tasks.Clear();

            ManagedTasksViewModel.SetDefaultSorting();
            ManagedTasksViewModel.IsCardView = settings.TaskCardViewActive;
            ManagedTasksViewModel.ResetTasksFilters();
            IsTeamTasksSelected = true;
            // The team list takes the definition currently selected in the own-tasks list. Its
            // second argument is false only for a deep-link switch.
            var tdsel = ManagedTasksViewModel.SetSelectedTaskDefinition(TasksViewModel.SelectedTaskDefinition, !invokedByDeepLink);
            // The single tasks page is reused: swapping its DataContext to the team view model is
            // what makes it show team tasks.
            TasksPage.DataContext = ManagedTasksViewModel;
            SearchService.ContextSearchPhrase = null;
            (ManagedTasksViewModel as ISearchable)?.Clear();
            // These two change notifications make bindings re-read the search properties after the
            // data context has changed.
            OnPropertyChanged(nameof(IsFilterByTextSupport));
            OnPropertyChanged(nameof(ContextSearchWatermark));
            return tdsel;
        });
    }

    /// <summary>
    /// The event's type is wrapped in Some, which marks it as an explicit sync type. The tuple is
    /// then passed to StartSyncCommand on the UI thread.
    /// </summary>
    private void OnSyncRequested(SyncRequested @event) => UIInvoke(() => StartSyncCommand.Execute((Some(@event.Type), @event.TriggeredBy)));

    /// <summary>
    /// The inactivity limit that PreProcessInput hands to each new ForceLogoutTimer; at 0, no timer
    /// is created.
    /// </summary>
    long _logoutExpiration;

    /// <summary>
    /// Puts every task definition into the loading state before fresh data arrives; it yields
    /// Unit.Default when TasksViewModel is null.
    /// </summary>
    Unit MarkTDsAsLoading() =>
        TasksViewModel?.TaskDefinitions.Iter(td =>
        {
            td.Loading = true;
            // Definitions are marked inactive while the data is not yet synced.
            td.IsInactive = !Synced;
            if (td.HasAttachedForm && td.FormViewModel != null)
            {
                td.FormViewModel.ResourcesLoaded = false;
                td.FormViewModel.DataModelsLoaded = false;
                td.FormViewModel.UpdateFormState();
                // ToArray snapshots the matching tasks before InvalidateAll runs, so invalidation
                // does not walk the live filtered sequence.
                TasksViewModel.Tasks.Filter(task => task?.TaskDefinitionId == td.TaskDefinitionId).ToArray().Iter(task => task.InvalidateAll());
            }
        }) ?? Unit.Default;

    /// <summary>
    /// Same reset for forms: responses, resources and data models are all marked unloaded, then
    /// each form recomputes its state.
    /// </summary>
    Unit MarkFormsAsLoading() =>
        FormsViewModel?.Forms.Iter(formVM =>
        {
            formVM.Loading = true;
            formVM.ResponsesLoaded = false;
            formVM.ResourcesLoaded = false;
            formVM.DataModelsLoaded = false;
            formVM.UpdateFormState();
        }) ?? Unit.Default;

    /// <summary>
    /// Shifted layout: the pane is full width and the content moves right by the same width, so
    /// nothing is covered.
    /// </summary>
    public void ShiftNavPane()
    {
        NavPaneWidth = Constants.MaximizedNavPaneWidth;
        NavPaneShift = Constants.MaximizedNavPaneWidth;
        NavPaneShifted = true;
        NavPaneExpanded = true;
    }

    /// <summary>
    /// Overlay layout: the pane is full width, but the content moves only by the minimized width,
    /// so the pane covers part of it.
    /// </summary>
    public void OverlayNavPane()
    {
        NavPaneWidth = Constants.MaximizedNavPaneWidth;
        NavPaneShift = Constants.MinimizedNavPaneWidth;
        NavPaneShifted = false;
        NavPaneExpanded = true;
    }

    /// <summary>
    /// Minimized layout: both width and shift are set to the narrow value, and the pane is
    /// collapsed.
    /// </summary>
    public void MinimizeNavPane()
    {
        NavPaneWidth = Constants.MinimizedNavPaneWidth;
        NavPaneShift = Constants.MinimizedNavPaneWidth;
        NavPaneShifted = false;
        NavPaneExpanded = false;
    }

    private readonly IBlankPage _blankPage;
    private readonly IPage _settingsPage;
    string _currentPageTitle;
    private bool _logoutStarted;
    private IRootFrameNavigationService _rootFrameNavigationService;
    private MyTaskFactory _taskFactory;
    private TeamTaskFactory _teamTaskFactory;
    private bool _uploadAllCalloutNotificationVisibility;
    private bool _syncCalloutNotificationVisibility;
    private string _calloutNotificationMessage;
    private IDomainDialogService _domainDialogService;
    private IStorageManager<IDbConnection> _dmStorageManager;
    private ITaskManagementService _taskManagementService;
    private ITasksService _tasksService;
    private IUploader<ILogUploadContext, string> _logUploader;
    private IDataLayer _dal;
    private IResponsesService _responsesService;
    private IAnswersService _answersService;
    private AppStartupParameters _startupParameters;
    private IDeepLinkService _deepLinkService;
    private IStorageManager<IFileManager> _storageManager;
    private IFormsService _formsService;
    private IUserService _userService;
    private IMainNavigationService _navigationService;
    private IFileManager _fileManager;
    private IAnalyticsService _analyticsService;
    private IUploader<IFormResponseUploadContext, FormResponse> _responseUploader;
    private IFeatureService _featureService;
    private IInteropService _interopService;
    private ISettingsService _settingsService;
    private ISyncService _syncService;
    private IAttachmentDownloader _attachmentDownloader;
    private IUploader<ITaskUploadContext, MyTask> _taskUploader;
    private IApiGW _apiGW;
    private IUserBrandingManager _brandingManager;
    private LogStorageRoot _logStorageRoot;

    /// <summary>
    /// Progress and stage state for the upload-all and sync callouts; the started, completed and
    /// initial-state flags track each of the upload, settings and download stages.
    /// </summary>
    string _uploadAllStage;
    bool _isDeepLinkExecutionInProgress;
    CalloutNotificationContext _currentCalloutNotification;
    DateTime _calloutNotificationShowStarted;
    int _uploadAllProgress;
    string _syncSubStage;
    bool _uploadStageCompleted;
    bool _syncSettingsStageCompleted;
    bool _downloadStageCompleted;
    int _syncProgress;
    bool _uploadStageStarted;
    bool _syncSettingsStageStarted;
    bool _downloadStageStarted;
    bool _syncSettingsStageInitialState;
    bool _downloadStageInitialState;
    int _navpaneWidth;
    int _navpaneShift;
    bool _navPaneExpanded;
    bool _navPaneShifted;
    bool _tasksExpanded;
    bool _formsExpanded;
    bool _settingsSelected;
    bool _dashboardsSelected;
    bool _customLinksPanelSelected;
    SyncStages _syncStage;
    double _navpaneContentMaxHeight;
    double _navpaneFixedRowsHeight;
    bool _tabsMetadataLoaded;
    bool _formsMetadataLoaded;
    bool _taskDefinitionsMetadataLoaded;
    double _tasksTabOpacity;
    bool _synced;
    bool _isTeamTasksSelected;
    /// <summary>
    /// Replaced by PreProcessInput on each counted input, and null until the first one.
    /// </summary>
    ForceLogoutTimer _loginExpirationTimer;

    /// <summary>
    /// Resolved in the user's scope, where every service below is registered. The events are bound,
    /// the callout queue starts and, right after a sign-in, the first sync is started.
    /// </summary>
    public RootViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger,
        IUserService userService, IMainNavigationService navigationService, IRootFrameNavigationService rootFrameNavigationService,
        IDomainDialogService domainDialogService, ISyncService syncService, ISettingsService settingsService,
        IFeatureService featureService, IInteropService interopService, IAnalyticsService analyticsService, IApiGW apiGW,
        IDataLayer dal, IFileManager fileManager, IStorageManager<IFileManager> storageManager, IStorageManager<IDbConnection> dmStorageManager,
        IAttachmentDownloader attachmentDownloader, IUploader<IFormResponseUploadContext, FormResponse> responseUploader,
        IUploader<ITaskUploadContext, MyTask> taskUploader, IUploader<ILogUploadContext, string> logUploader, LogStorageRoot logStorageRoot,
        IAnswersService answersService, IResponsesService responsesService, IFormsService formsService, ITasksService tasksService,
        ITaskManagementService taskManagementService, IDeepLinkService deepLinkService, AppStartupParameters startupParameters,
        IUserBrandingManager brandingManager, MyTaskFactory taskFactory, TeamTaskFactory teamTaskFactory,
        IFormsViewModel formsViewModel, IMyTasksViewModel tasksViewModel, ITeamTasksViewModel managedTasksViewModel,
        IDashboardsViewModel dashboardsViewModel, ISettingsViewModel settingsViewModel, ICustomLinksViewModel customLinksViewModel,
        IFormsPage formsPage, ITasksPage tasksPage, IBlankPage blankPage, ISettingsPage settingsPage, ISearchService searchService)
        : base(eventBus, userContext, logger)
    {
        _userService = userService;
        _navigationService = navigationService;
        _rootFrameNavigationService = rootFrameNavigationService;
        _domainDialogService = domainDialogService;
        _syncService = syncService;
        _settingsService = settingsService;
        _featureService = featureService;
        _interopService = interopService;
        _analyticsService = analyticsService;
        _apiGW = apiGW;
        _dal = dal;
        _fileManager = fileManager;
        _storageManager = storageManager;
        _dmStorageManager = dmStorageManager;
        _attachmentDownloader = attachmentDownloader;
        _responseUploader = responseUploader;
        _taskUploader = taskUploader;
        _logUploader = logUploader;
        _logStorageRoot = logStorageRoot;
        _answersService = answersService;
        _responsesService = responsesService;
        _formsService = formsService;
        _tasksService = tasksService;
        _taskManagementService = taskManagementService;
        _deepLinkService = deepLinkService;
        _startupParameters = startupParameters;
        _brandingManager = brandingManager;
        _taskFactory = taskFactory;
        _teamTaskFactory = teamTaskFactory;
        _blankPage = blankPage;
        _settingsPage = settingsPage;

        FormsViewModel = formsViewModel;
        TasksViewModel = tasksViewModel;
        ManagedTasksViewModel = managedTasksViewModel;
        DashboardsViewModel = dashboardsViewModel;
        SettingsViewModel = settingsViewModel;
        CustomLinksViewModel = customLinksViewModel;
        FormsPage = formsPage;
        TasksPage = tasksPage;
        SearchService = searchService;

        // One Some(this) context object is shared by all the ActionCommands below, so each is
        // bound to this root view model.
        var context = Some<IRootViewModel>(this);
        StartFormCommand = new ActionCommand<IRootViewModel>(PublishStartFormRequested, context, UICommands.StartForm);
        LogoutCommand = new LogoutCommand<IRootViewModel>(eventBus, userService, userContext, navigationService, syncService,
            attachmentDownloader, taskUploader, storageManager, fileManager, this, dmStorageManager, responseUploader, logUploader, this);
        ToggleMyTasksList = new ActionCommand<IRootViewModel>(OnToggleMyTasksList, context, UICommands.ToggleTasksList);
        ToggleFormsList = new ActionCommand<IRootViewModel>(ToggleFormsExpanded, context, UICommands.ToggleFormsList);
        NavigateToTasksCommand = new ActionCommand<IRootViewModel>(NavigateToTasksWithoutRefresh, context, UICommands.NavigateToTasks);
        SwitchToTeamTasksCommand = new ActionCommand<IRootViewModel>(NavigateToTeamTasks, context, UICommands.SwitchToTeamTasks);
        SwitchToMyTasksCommand = new ActionCommand<IRootViewModel>(NavigateToOwnTasks, context, UICommands.SwitchToMyTasks);
        NavigateToFormsCommand = new ActionCommand<IRootViewModel>(NavigateToForms, context, UICommands.NavigateToForms);
        NavigateToDashboardsCommand = new ActionCommand<IRootViewModel>(NavigateToDashboards, context, UICommands.NavigateToDashboards);
        NavigateToSettingsCommand = new ActionCommand<IRootViewModel>(NavigateToSettings, context, UICommands.NavigateToSettings);
        ToggleCustomLinksVisisbilityCommand = new ActionCommand<IRootViewModel>(ToggleCustomLinksPanel, context, UICommands.ToggleCustomLinksVisisbility);
        // The parameter is the explicit sync type (None for a standard sync) and what triggered it.
        StartSyncCommand = new ParameteredRelayCommand<IRootViewModel, (Option<SyncType>, SyncTriggeredBy)>(Sync,
            new Some<IRootViewModel>(this), UICommands.StartSync, Some<Func<bool>>(CanSync));
        // Cancel only asks for cancellation; the confirmation dialogs go through
        // ShowStopSyncDialogCommand and ShowStopUploadAllDialogCommand.
        CancelSyncCommand = new ActionCommand<IRootViewModel>(RequestSyncCancellation, context, UICommands.CancelSync);
        // Upload-all takes an optional sync sub-type and has its own CanUploadAll guard, separate
        // from CanSync.
        UploadAllCommand = new ParameteredRelayCommand<IRootViewModel, Option<SyncSubType>>(UploadAll,
            new Some<IRootViewModel>(this), UICommands.UploadAll, Some<Func<bool>>(CanUploadAll));
        ShowStopUploadAllDialogCommand = new ActionCommand<IRootViewModel>(CancelUploadAll, context, UICommands.ShowStopUploadAllDialog);
        ShowStopSyncDialogCommand = new ActionCommand<IRootViewModel>(CancelSync, context, UICommands.ShowStopSyncDialog);
        ToggleNavpaneShiftCommand = new ActionCommand<IRootViewModel>(ToggleNavPane, context, UICommands.NavPaneShift);
        HelpCommand = new HelpCommand<IRootViewModel>(this);
        ContextSearchCommand = new ParameteredRelayCommand<IRootViewModel, string>(ApplyContextSearch,
            new Some<IRootViewModel>(this), UICommands.ContextSearch);
        ContextSearchClearCommand = new ActionCommand<IRootViewModel>(ClearContextSearch, context, UICommands.ContextSearchClear);

        // Events are bound before the first sync can start. The callout handler task is started
        // and discarded with _, so the constructor does not wait on it.
        BindEvents();
        SubscribeToPreProcessInput();
        _ = ShowCalloutHandler();

        // The inactivity interval was announced during the sign-in, before this shell subscribed.
        _userService.SyncSettings.Bind(settings => Optional(settings.LoginExpirationTimeout)).Iter(seconds => EventBus.Publish(new ForceLogoutIntervalUpdated(seconds)));

        // After a sign-in the first sync starts at once; a restored session shows what the user
        // database holds.
        if (_userService.ForcedSyncAfterLogin)
        {
            // Goes through the command, not Synchronize directly, so the CanSync guard and the
            // command's own handling apply.
            StartSyncCommand.Execute((Option<SyncType>.None, SyncTriggeredBy.Default));
        }
        else
        {
            // The stored data loads on a thread-pool task so that construction returns without
            // waiting on storage.
            _ = Task.Run(LoadStoredData);
        }
    }

    /// <summary>
    /// A restored session starts without a sync: the features are refreshed (the stored list when
    /// offline), the stored data counts as synced and is loaded as the sync's metadata events load
    /// it, then the tasks are listed.
    /// </summary>
    private async Task LoadStoredData()
    {
        await RefreshFeatureSettings();
        // Set before the metadata handlers run, so they treat the stored data as synced.
        Synced = true;
        await OnTabsMetadataLoaded(new TabsMetadataLoaded());
        await OnTDMetadataLoaded(new TDMetadataLoaded());
        await OnFormsMetadataLoaded(new FormsMetadataLoaded());
        // Both filter arguments are None.
        await TasksViewModel.LoadContentAsync(None, None);
    }

    /// <summary>
    /// A finished sync other than an upload-only one is applied: metadata marked loaded, lists
    /// reloaded and the result callout queued.
    /// </summary>
    private async Task SyncStateChangedPerformRoutine(SyncStateChanged @event)
    {
        // The pattern groups the three end states, and the check on the context applies to the
        // whole group. A running sync, or an upload-only one, does not reach DoSync.
        if (@event.State is SyncState.Succeeded or SyncState.Failed or SyncState.Canceled
            && _syncService.Context?.SyncType != SyncType.UploadOnly)
        {
            // With no context, the type falls back to Incremental. The sub-type is None and the
            // duration is zero, since only the final state matters to DoSync.
            var syncInfo = new SyncInfo(_syncService.Context?.SyncType ?? SyncType.Incremental, None, @event.State, TimeSpan.Zero);
            await UIInvoke(() => DoSync(syncInfo));
        }
    }

    /// <summary>
    /// Gives the task definition the view model of its form as stored now; false when the form is
    /// not stored.
    /// </summary>
    private async Task<bool> UpdateTDFormViewModel(long formId, ITaskDefinitionViewModel tdVM) =>
        (await _formsService.GetForm(formId)).Match(form =>
        {
            // The form view model is built with false as its second argument and is attached on
            // the UI thread; true is returned once the form is found, without waiting for that UI
            // call.
            UIInvoke(() => tdVM.SetFormViewModel(FormsViewModel.GetFormViewModel(form, false)));
            return true;
        }, () => false);
}
