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
using TelvoLia.SDK.Core.Analytics;
using TelvoLia.SDK.DAL.SyncBroker;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DataModels.Query;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Queries.DataModels;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Exceptions.Localizable;
using TelvoLia.SDK.Exceptions.Localizable.Forms;
using TelvoLia.SDK.Exceptions.Localizable.Tasks;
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
using TelvoLia.SDK.Interfaces.UI.Filters;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Localization;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.Utilities;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel :
 ViewModelBase,
 IMyTasksViewModel
{
    private static string SUMMARY_COLUMN_HEADER =>
        ResourceHandler.GetResource<string>("Tasks.SummaryColumnLabel");

    private bool _teamTasksSelected = false;
    private readonly Dictionary<string, PropertyInfo> _propertyInfoСache = new();
    private readonly ThreadSafeObservableCollection<ITaskDefinitionViewModel> _taskDefinitions = new();
    private readonly IInteropService _interopService;
    /// <summary>
    /// Allows one load of task types at a time.
    /// </summary>
    private readonly SemaphoreSlim TDLoadSemaphore = new(1, 1);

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
        // Only the responses, tasks and task services are checked for null here. The other
        // dependencies are stored as given.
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

        // The paging view model takes GetPagingState as a callback, so paging state is read live
        // from this instance each time it is needed.
        GetMoreViewModel = getMoreViewModelFactory(GetPagingState);
        CanUserReorderGridColumns = true;
        // The property lookup cache is filled before the task collection and filters are set up.
        CreatePropertyInfoCache();
        // The task collection is created on the UI thread because it is bound to the view.
        UIInvoke<ThreadSafeObservableCollection<ITaskViewModel>>(InitializeTasksCollection);
        EventBus.Subscribe<ResponseListUpdated>(OnResponseListUpdated, SubscriptionLifetime.Scoped, UserContext);
        // Filters are reset before the stored settings are applied below.
        ResetTasksFilters(true);
        TaskDetailsViewVisible = false;
        _tdViewModelsCache = new ConcurrentDictionary<long, ITaskDefinitionViewModel>();
        _queryProcessor = _dataModelsService.GetDataModelQueryProcessor();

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

        // The view mode and sort come from stored settings, and SetCurrentPage runs only after the
        // sort field and direction are set.
        var settings = _settingsService.GetSettings();
        IsCardView = settings.TaskCardViewActive;
        TasksSortField = settings.TasksSortField;
        TasksSortFieldCustomProperty = settings.TasksSortFieldCustomProperty;
        TasksSortDirection = settings.TasksSortDirection;
        SetCurrentPage();

        SwitchToMyTasksCommand = new ActionCommand<ITasksViewModel>(SwitchToMyTasks, this, UICommands.SwitchToMyTasks);
        SwitchToTeamTasksCommand = new ActionCommand<ITasksViewModel>(SwitchToTeamTasks, this, UICommands.SwitchToTeamTasks);
        ToggleViewCommand = new ParameteredRelayCommand<ITasksViewModel, bool>(ToggleView, this, UICommands.ToggleView);
        ChangeSortFieldCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortFields>(ChangeSortField, this, UICommands.ChangeSortField);
        ChangeSortDirectionCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortDirection>(ChangeSortDirection, this, UICommands.ChangeSortDirection);
        CloseTaskDetailsViewCommand = new ActionCommand<ITasksViewModel>(CloseTaskDetailsView, this, UICommands.CloseTaskDetailsView);
        ToggleOpenTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleOpenTasksFilter, this, UICommands.ToggleOpenTasksFilter);
        ToggleUnreadTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleUnreadTasksFilter, this, UICommands.ToggleUnreadTasksFilter);
        ToggleNotUploadedTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleNotUploadedTasksFilter, this, UICommands.ToggleNotUploadedTasksFilter);
        ToggleOverdueTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleOverdueTasksFilter, this, UICommands.ToggleOverdueTasksFilter);
        ToggleRecentTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleRecentTasksFilter, this, UICommands.ToggleRecentTasksFilter);
        ToggleCreatedByMeTasksFilterCommand = new ActionCommand<ITasksViewModel>(ToggleCreatedByMeTasksFilter, this, UICommands.ToggleCreatedByMeTasksFilter);
        OpenFiltersDialogCommand = new ActionCommand<ITasksViewModel>(OpenFiltersDialog, this, UICommands.OpenFiltersDialog);
        NavigateLeftCommand = new ActionCommand<ITasksViewModel>(NavigateLeft, this, UICommands.None);
        NavigateRightCommand = new ActionCommand<ITasksViewModel>(NavigateRight, this, UICommands.None);
        ToggleSelectAllCommand = new ActionCommand<ITasksViewModel>(ToggleSelectAll, this, UICommands.SelectAll);
        SelectAllCommand = new ActionCommand<ITasksViewModel>(SelectAll, this, UICommands.SelectAll);

        // Every subscription is scoped to the user context, so handlers stop with that context.
        // ViewModeToggled also passes a predicate, so only toggles for the task view reach
        // OnViewModeToggled.
        EventBus
            .Subscribe<SyncStateChanged>(OnSyncStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<ShowRecentTasksRequested>(OnShowRecentTasksRequested, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUnSelected>(OnTaskUnSelected, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksViewStateChanged>(OnTasksViewStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<ViewModeToggled>(OnViewModeToggled, IsViewModeToggledForTasks, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUploaded>(OnTaskUploaded, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskStatusChanged>(OnTaskStatusChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<SelectedTaskDefinitionChanged>(OnSelectedTaskDefinitionChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskPinStateChanged>(TaskPinStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<LanguageChanged>(OnLanguageChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksViewScrollStateChanged>(OnTasksViewScrollStateChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TabsMetadataLoaded>(OnTabsMetadataLoaded, SubscriptionLifetime.Scoped, UserContext);
        // InitializeView is queued last, after the subscriptions are in place, so events raised
        // during initialisation are handled.
        UIInvoke(InitializeView);
    }

    public void SetTaskDefinitionFilterViewModel(ITaskDefinitionViewModel taskDefinitionViewModel) =>
        _taskDefinitionFilterViewModel =
            taskDefinitionViewModel;

    /// <summary>
    /// Stores the chosen task type in settings, then refreshes its management rule against the full
    /// list of task types. Settings are written first, so the choice is kept even when no task
    /// types come back.
    /// </summary>
    private async Task OnSelectedTaskDefinitionChanged(SelectedTaskDefinitionChanged @event)
    {
        var settings = await _settingsService.GetSettingsAsync();
        await _settingsService.UpdateSettings(settings with { TaskDefinitionFilter = SelectedTaskDefinition.TaskDefinitionId });
        // An empty list skips the rule lookup and the save, but the team-view check and the
        // invalidation below still run.
        var tds = await _tasksService.GetAllTaskDefinitions(CancellationToken);
        if (tds.Any())
        {
            var taskDefinition = SelectedTaskDefinition.Model;
            // The rule is asked for the task type carried by the event, yet the result is written
            // to the currently selected task type's model. The two are expected to be the same
            // item.
            var managedResult = await _tasksManagementService.GetTaskDefinitionManagementRule(
                @event.TaskDefinitionId, tds.Map(td => td.TaskDefinitionId), CancellationToken);
            // On failure the current Managed value is written back, so a failed lookup leaves the
            // task type as it was rather than turning it unmanaged.
            taskDefinition.Managed =
                managedResult.Match(
                    Succ: a => a,
                    Fail: _ => SelectedTaskDefinition.Model.Managed
                );
            // The "all tasks" entry is a view-only grouping, so its Managed value is never
            // persisted through UpdateTaskDefinition.
            if (!SelectedTaskDefinition.IsAllTasksTD)
            {
                await _tasksService.UpdateTaskDefinition(SelectedTaskDefinition.Model, CancellationToken);
            }
        }
        // The team view is only valid for a managed task type. When the new selection is unmanaged
        // while team tasks are showing, a switch back to personal tasks is requested.
        if (!SelectedTaskDefinition.Managed && IsTeamTasksSelected)
        {
            EventBus.Publish(new SwitchToMyTasksRequested());
        }
        // Runs after Managed has changed, so bindings that depend on it re-read the new value.
        SelectedTaskDefinition.InvalidateAll();
    }
}
