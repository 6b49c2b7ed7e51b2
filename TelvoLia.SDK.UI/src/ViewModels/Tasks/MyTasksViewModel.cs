/*
 * Backs the task list screen: it holds the tasks collection, grid columns, custom properties, sort
 * and filter state, bulk actions and paging for the current user's tasks. The constructor wires
 * the injected services, builds the collection, paging and bulk-action models, restores view mode
 * and sorting from saved settings, creates the commands and subscribes to event-bus events scoped
 * to the user context. Most later work runs from those event handlers and commands.
 * OnSelectedTaskDefinitionChanged resolves a task definition from _tdViewModelsCache, saves the
 * filter setting, refreshes that definition's Managed flag from the management rule and can ask
 * for a switch back from team tasks.
 */
using LanguageExt;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvoLia.SDK.Interfaces.DataModels;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel :
 ViewModelBase,
 IMyTasksViewModel
{
    /// <summary>
    /// An expression-bodied property, so the resource lookup runs on every read instead of once at
    /// type load.
    /// </summary>
    private static string SUMMARY_COLUMN_HEADER =>
        ResourceHandler.GetResource<string>("Tasks.SummaryColumnLabel");

    private bool _teamTasksSelected = false;
    /// <summary>
    /// Holds PropertyInfo objects keyed by string; the constructor calls CreatePropertyInfoCache
    /// against it before the tasks collection is built.
    /// </summary>
    private readonly Dictionary<string, PropertyInfo> _propertyInfoCache = new();
    private readonly ThreadSafeObservableCollection<ITaskDefinitionViewModel> _taskDefinitions = new();
    private readonly IInteropService _interopService;
    /// <summary>
    /// Its count of 1 and maximum of 1 mean only one holder at a time; it is also exposed through
    /// the explicit ITasksViewModel.TDLoadSemaphore member, so callers using the interface share
    /// this same lock.
    /// </summary>
    private readonly SemaphoreSlim TDLoadSemaphore = new(1, 1);
    private readonly IMainNavigationService _navigationService;
    private readonly TaskDefinitionFactory _taskDefinitionFactory;
    private readonly MyTaskFactory _taskFactory;
    private readonly IResponsesService _responsesService;
    private readonly IFormsService _formsService;
    private readonly ITasksManagementService _tasksManagementService;
    private readonly IViewModelService _viewModelService;
    private readonly IDomainDialogService _domainDialogService;
    private readonly ReassignMyTaskVMFactory _reassignTaskVMFactory;
    private readonly MyTasksFiltersVMFactory _tasksFilterVMFactory;
    private readonly IFilterSetService<TasksFilterSet> _tasksFilterSetService;
    private readonly IDataModelsService _dataModelsService;
    private readonly IFeatureService _featureService;
    private readonly ISettingsService _settingsService;
    private readonly ISyncService _syncService;
    /// <summary>
    /// Keyed by task definition id; OnSelectedTaskDefinitionChanged looks up the event's
    /// TaskDefinitionId here first and falls back to SelectedTaskDefinition on a miss.
    /// </summary>
    private readonly ConcurrentDictionary<long, ITaskDefinitionViewModel> _tdViewModelsCache;
    private readonly IDataModelQueryProcessor _queryProcessor;
    internal static readonly double _gridColumnMeasureWidth;
    private ThreadSafeObservableCollection<ITaskViewModel> _tasks;
    private ITaskDefinitionViewModel _taskDefinitionFilterViewModel;
    private ITaskViewModel _selectedTask;
    private IPage _currentPage;
    private Style _defaultGridCellStyle, _gridCellWithAlertIconStyle, _selectorGridCellStyle;
    private Func<ITaskViewModel, bool> _filterByText;
    private string _filterByTextPhrase;
    private TasksSortFields _tasksSortField;
    private TasksSortDirection _tasksSortDirection;
    private string _tasksSortFieldCustomProperty, _tasksSortFieldCustomPropertyTitle;
    private double _horizontalScrollBarMargin;
    private bool _isCardView, _taskDetailsViewVisible, _tasksLoadInProgress, _allTasksSelected, _canUserReorderGridColumns, _isEmptySearchResult, viewScroledToEnd;
    private bool _showShadowForFirstColumn, _showHorizontalShadow, _uploadActionIsInToolbarOverflow, _changeDueDateActionIsInToolbarOverflow, _changeStatusActionIsInToolbarOverflow, _unassignActionIsInToolbarOverflow;

    public ITasksCardViewPage CardViewPage { get; set; }
    public ITasksTableViewPage TableViewPage { get; set; }
    public ITaskDefinitionViewModel AllTasksTD { get; set; }
    public IBulkActionsViewModel BulkActionsViewModel { get; }
    public IGetMoreViewModel GetMoreViewModel { get; }
    public IFiltersSet FilterSet { get; private set; }
    public ObservableCollection<DataGridColumn> Columns { get; private set; }
    public ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomProperties { get; private set; }
    public ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomPropertiesForCardView { get; private set; }
    /// <summary>
    /// The setter is private, so outside code changes the value only through
    /// SetTaskDefinitionFilterViewModel, which writes the same backing field.
    /// </summary>
    public ITaskDefinitionViewModel TaskDefinitionFilterViewModel { get => _taskDefinitionFilterViewModel; private set => _taskDefinitionFilterViewModel = value; }
    public long TasksSortFieldCustomPropertyId { get; set; }
    /// <summary>
    /// An explicit interface implementation, so the semaphore is reachable through ITasksViewModel
    /// without a public member on the class.
    /// </summary>
    SemaphoreSlim ITasksViewModel.TDLoadSemaphore => TDLoadSemaphore;

    public ICommand CloseTaskDetailsViewCommand { get; }
    public ICommand ChangeSortFieldCommand { get; }
    public ICommand ChangeSortDirectionCommand { get; }
    public ICommand ToggleViewCommand { get; }
    public ICommand NavigateLeftCommand { get; }
    public ICommand NavigateRightCommand { get; }
    public ICommand ToggleOpenTasksFilterCommand { get; }
    public ICommand ToggleUnreadTasksFilterCommand { get; }
    public ICommand ToggleNotUploadedTasksFilterCommand { get; }
    public ICommand ToggleUnassignedTasksFilterCommand { get; }
    public ICommand ToggleAssignedToMeTasksFilterCommand { get; }
    public ICommand ToggleAssignedToOthersTasksFilterCommand { get; }
    public ICommand ToggleOverdueTasksFilterCommand { get; }
    public ICommand ToggleRecentTasksFilterCommand { get; }
    public ICommand ToggleCreatedByMeTasksFilterCommand { get; }
    public ICommand OpenFiltersDialogCommand { get; }
    public ICommand ToggleSelectAllCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SwitchToTeamTasksCommand { get; }
    public ICommand SwitchToMyTasksCommand { get; }

    /// <summary>
    /// The order of steps matters: services are stored first, because the paging model, the event
    /// handlers and the query processor below depend on them. Saved settings are applied before
    /// SetCurrentPage runs, and the commands are created after that.
    /// </summary>
    public MyTasksViewModel(
        IEventBus eventBus,
        IUserContext userContext,
        IUserService userService,
        IMainNavigationService navigationService,
        IAnalyticsService analyticsService,
        IFeatureService featureService,
        IInteropService interopService,
        ISettingsService settingsService,
        ISyncService syncService,
        IResponsesService responsesService,
        ITasksService tasksService,
        IFormsService formsService,
        ITasksManagementService tasksManagementService,
        ITaskService taskService,
        IViewModelService viewModelService,
        IBulkActionsProcessor bulkActionsProcessor,
        TaskDefinitionFactory taskDefinitionFactory,
        MyTaskFactory taskFactory,
        IDomainDialogService domainDialogService,
        ReassignMyTaskVMFactory reassignTaskVMFactory,
        MyTasksFiltersVMFactory tasksFilterVMFactory,
        IFilterSetService<TasksFilterSet> tasksFilterSetService,
        IDataModelsService dataModelsService,
        GetMoreViewModelFactory getMoreViewModelFactory,
        ILogger logger
    ) : base(eventBus, userContext, logger)
    {
        _userService = userService;
        _navigationService = navigationService;
        _taskDefinitionFactory = taskDefinitionFactory;
        _taskFactory = taskFactory;
        // Only responsesService, tasksService and taskService are checked here and throw
        // ArgumentNullException; the other dependencies are stored as passed.
        _responsesService = responsesService ?? throw new ArgumentNullException(nameof(responsesService));
        _tasksService = tasksService ?? throw new ArgumentNullException(nameof(tasksService));
        _formsService = formsService;
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _tasksManagementService = tasksManagementService;
        _viewModelService = viewModelService;
        _domainDialogService = domainDialogService;
        _reassignTaskVMFactory = reassignTaskVMFactory;
        _tasksFilterVMFactory = tasksFilterVMFactory;
        _tasksFilterSetService = tasksFilterSetService;
        _dataModelsService = dataModelsService;
        _featureService = featureService;
        _interopService = interopService;
        _settingsService = settingsService;
        _syncService = syncService;

        // The paging view model takes GetTasksCountState as a callback, so paging state is read live
        // from this instance each time it is needed.
        GetMoreViewModel = getMoreViewModelFactory(GetTasksCountState);
        // Set through the property, not the field, so any logic behind the setter runs during
        // construction.
        CanUserReorderGridColumns = true;
        CreatePropertyInfoCache();
        // The collection is produced through UIInvoke, the same helper the bulk-action callback
        // uses to run work on the UI thread.
        UIInvoke<ThreadSafeObservableCollection<ITaskViewModel>>(CreateTasksCollection);
        EventBus.Subscribe<ResponseListUpdated>(OnResponseListUpdated, SubscriptionLifetime.Scoped, UserContext);
        // Filters are reset with true before the settings are read, so the restored sort values
        // are applied on top of a fresh filter state.
        ResetTasksFilters(true);
        TaskDetailsViewVisible = false;
        _tdViewModelsCache = new ConcurrentDictionary<long, ITaskDefinitionViewModel>();
        // Must follow the assignment of _dataModelsService, because it calls that service to get
        // the query processor.
        _queryProcessor = _dataModelsService.GetDataModelQueryProcessor();

        // Each bulk operation is passed as a separate delegate, together with a preparation step
        // where one exists; DefaultBulkActionCallback re-sorts the views after the processor
        // finishes.
        BulkActionsViewModel = new BulkActionsViewModel(
            EventBus,
            false,
            UserContext,
            analyticsService,
            Logger,
            bulkActionsProcessor,
            DefaultBulkAction,
            BulkTasksChangeDueDate,
            BulkTasksChangeDueDatePreparation,
            BulkTasksChangeStatus,
            BulkTasksChangeStatusPreparation,
            BulkTasksPin,
            BulkTasksReassign,
            BulkTasksReassignPreparation,
            BulkTaskUnassign,
            BulkTasksUnPin,
            BulkTasksUpload,
            DefaultBulkActionCallback);

        // Settings are read synchronously here; card view, sort field, custom sort property and
        // direction are all restored before SetCurrentPage runs, so it sees the saved values.
        var settings = _settingsService.GetSettings();
        IsCardView = settings.TaskCardViewActive;
        TasksSortField = settings.TasksSortField;
        TasksSortFieldCustomProperty = settings.TasksSortFieldCustomProperty;
        TasksSortDirection = settings.TasksSortDirection;
        SetCurrentPage();

        // Each command is bound to this instance and tagged with a UICommands value; the two
        // navigation commands share UICommands.Unknown.
        SwitchToMyTasksCommand = new ActionCommand<ITasksViewModel>(SwitchToMyTasks, this, UICommands.SwitchToMyTasks);
        SwitchToTeamTasksCommand = new ActionCommand<ITasksViewModel>(SwitchToTeamTasks, this, UICommands.SwitchToTeamTasks);
        ToggleViewCommand = new ParameteredRelayCommand<ITasksViewModel, bool>(ToggleViewMode, this, UICommands.TasksToggleView);
        ChangeSortFieldCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortFields>(ChangeSortField, this, UICommands.TasksChangeSortField);
        ChangeSortDirectionCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortDirection>(ChangeSortDirection, this, UICommands.TasksChangeSortDirection);
        CloseTaskDetailsViewCommand = new ActionCommand<ITasksViewModel>(CloseDetails, this, UICommands.TasksCloseTaskDetailsView);
        ToggleOpenTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleOpenTasksFilter, this, UICommands.TasksToggleOpenFilter);
        ToggleUnreadTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleUnreadTasksFilter, this, UICommands.TasksToggleUnreadFilter);
        ToggleNotUploadedTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleNotUploadedTasksFilter, this, UICommands.TasksToggleNotUploadedFilter);
        ToggleOverdueTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleOverdueTasksFilter, this, UICommands.TasksToggleOverdueFilter);
        ToggleRecentTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleRecentTasksFilter, this, UICommands.TasksToggleRecentFilter);
        ToggleCreatedByMeTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleCreatedByMeTasksFilter, this, UICommands.TasksToggleCreatedByMeFilter);
        OpenFiltersDialogCommand = new ActionCommand<ITasksViewModel>(OpenFiltersDialog, this, UICommands.TasksOpenFiltersDialog);
        NavigateLeftCommand = new ActionCommand<ITasksViewModel>(NavigateLeft, this, UICommands.Unknown);
        NavigateRightCommand = new ActionCommand<ITasksViewModel>(NavigateRight, this, UICommands.Unknown);
        ToggleSelectAllCommand = new ActionCommand<ITasksViewModel>(ApplySelectAll, this, UICommands.TasksToggleSelectAll);
        SelectAllCommand = new ActionCommand<ITasksViewModel>(SelectAllTasks, this, UICommands.TasksSelectAll);

        // Every subscription uses SubscriptionLifetime.Scoped with UserContext. ViewModeToggled
        // also takes ShouldHandleViewModeToggled as a predicate that decides whether
        // OnViewModeToggled runs.
        EventBus
            .Subscribe<SyncStateChanged>(OnSyncStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<ShowRecentTasksRequested>(OnShowRecentTasksRequested, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUnSelected>(OnTaskUnSelected, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksViewStateChanged>(OnTasksViewStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<ViewModeToggled>(OnViewModeToggled, ShouldHandleViewModeToggled, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUploaded>(OnTaskUploaded, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskStatusChanged>(OnTaskStatusChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<SelectedTaskDefinitionChanged>(OnSelectedTaskDefinitionChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskPinStateChanged>(TaskPinStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<LanguageChanged>(OnLanguageChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksViewScrollStateChanged>(OnTasksViewScrollStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TabsMetadataLoaded>(OnTabsMetadataLoaded, SubscriptionLifetime.Scoped, UserContext);
        // SubscribeToMainWindowStateChanged is queued last, after the subscriptions are in place, so events raised
        // during initialisation are handled.
        UIInvoke(SubscribeToMainWindowStateChanged);
    }

    // Own tasks cannot be assigned to oneself in bulk, so that action does nothing.
    private Task DefaultBulkAction(ITaskViewModel task, CancellationToken cancellationToken) => Task.CompletedTask;

    // The processor finishes off the UI thread; the lists are then sorted and filtered again.
    private void DefaultBulkActionCallback() => UIInvoke(UpdateSortingOnViews);

    /// <summary>
    /// Writes the backing field directly, so no property setter or change notification is involved.
    /// </summary>
    public void SetTaskDefinitionFilterViewModel(ITaskDefinitionViewModel taskDefinitionViewModel) =>
        _taskDefinitionFilterViewModel =
            taskDefinitionViewModel;

    private async Task OnSelectedTaskDefinitionChanged(SelectedTaskDefinitionChanged @event)
    {
        // The bus runs this handler later, so the selection may already have moved on; the rule
        // is written to the task type that the event names.
        var selectedTaskDefinition = _tdViewModelsCache.TryGetValue(@event.TaskDefinitionId, out var eventTaskDefinition)
            ? eventTaskDefinition
            : SelectedTaskDefinition;
        // The saved TaskDefinitionFilter takes the id of SelectedTaskDefinition as read at this
        // point, which can differ from the definition resolved from the event.
        var settings = await _settingsService.GetSettingsAsync();
        await _settingsService.UpdateSettings(settings with { TaskDefinitionFilter = SelectedTaskDefinition.TaskDefinitionId });
        // With no task definitions at all, the rule lookup and update are skipped; the team-tasks
        // check and the invalidation below still run.
        var tds = await _tasksService.GetAllTaskDefinitions(CancellationToken);
        if (tds.Any())
        {
            var taskDefinition = selectedTaskDefinition.Model;
            // The rule is asked for the task type carried by the event and written to that task
            // type's model.
            var managedResult = await _tasksManagementService.GetTaskDefinitionManagementRule(
                @event.TaskDefinitionId, tds.Map(td => td.TaskDefinitionId), CancellationToken);
            // On success the rule result replaces Managed; on failure the previous value stays.
            // For example, Managed true with a failed lookup stays true.
            taskDefinition.Managed =
                managedResult.Match(
                    Succ: a => a,
                    Fail: _ => taskDefinition.Managed
                );
            // The all-tasks entry only gets its in-memory Managed flag changed;
            // UpdateTaskDefinition is called just for real definitions.
            if (!selectedTaskDefinition.IsAllTasksTD)
            {
                await _tasksService.UpdateTaskDefinition(taskDefinition, CancellationToken);
            }
        }
        // The check uses the current SelectedTaskDefinition, not the one resolved from the event.
        // An unmanaged selection while team tasks are shown publishes a request to return to own
        // tasks.
        if (!SelectedTaskDefinition.Managed && IsTeamTasksSelected)
        {
            EventBus.Publish(new SwitchToMyTasksRequested());
        }
        // Runs on every path, including an empty definition list, against the definition resolved
        // from the cache or the fallback.
        selectedTaskDefinition.InvalidateAll();
    }
}
