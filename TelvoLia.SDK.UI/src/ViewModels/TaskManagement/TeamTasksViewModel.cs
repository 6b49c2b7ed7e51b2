/*
 * Backs the team tasks view: it loads the team's tasks from the server in pages of 100, wraps them
 * in task view models held in a thread-safe collection, and builds the table columns, quick
 * filters, sorting, search and bulk actions around that list. LoadContentAsync starts a fresh
 * query at offset 0 under a semaphore that drops overlapping calls. Each page comes in through a
 * ManagedTasksPortionReceived event, whose handler replaces or merges the list and then restores
 * sorting arrows, the view filter and the kept selection. Requests for further pages go through a
 * queue that a background worker, started in the constructor, polls. The worker advances the
 * offset by 100 and reuses the query of the last received page. Sort, filter, search,
 * task-definition and connectivity changes all lead back to LoadContentAsync.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LanguageExt;
using Serilog;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using static LanguageExt.Prelude;
using ValueType = TelvoLia.SDK.DTO.ValueType;
using System.Windows.Input;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.Core;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement
{
    public partial class TeamTasksViewModel: ViewModelBase,
        ITeamTasksViewModel,
        ISearchable
    {
        private readonly IUserService _userService;
        private readonly IMyTasksViewModel _tasksViewModel;
        private readonly ITasksManagementService _tasksManagementService;
        private readonly ITaskManagementService _taskManagementService;
        private readonly IFeatureService _featureService;
        private readonly IInteropService _interopService;
        private readonly ISettingsService _settingsService;
        private readonly ISyncService _syncService;
        private readonly IDomainDialogService _domainDialogService;
        /// <summary>
        /// Builds a team task view model from a task DTO and its task definition view model. In
        /// OnManagedTasksPortionReceived the definition passed is null when no loaded definition
        /// matches the DTO's definition id.
        /// </summary>
        private readonly TeamTaskFactory _taskFactory;
        private readonly ReassignTeamTaskVMFactory _reassignTeamTaskVMFactory;
        private readonly ObservableCollection<ITaskDefinitionViewModel> _taskDefinitions;
        /// <summary>
        /// Holds the tasks shown by both views. Follow-up pages append to it on the UI thread, and
        /// a fresh load clears it in the same step that adds its first page.
        /// </summary>
        private readonly ThreadSafeObservableCollection<ITaskViewModel> _tasks = new();
        /// <summary>
        /// Lets only one LoadContentAsync run at a time. A call made while it is held returns at
        /// once instead of waiting, so overlapping reloads collapse into the one already running.
        /// </summary>
        private readonly SemaphoreSlim _taskLoadSemaphore = new(1, 1);
        /// <summary>
        /// Held by TaskLoadWorker for the length of one follow-up page request.
        /// OnManagedTasksPortionNeeded reads its count so it does not queue requests while one is
        /// in flight.
        /// </summary>
        private readonly SemaphoreSlim TaskPortionRequestSemaphore = new(1, 1);
        /// <summary>
        /// Pending requests for more pages, filled by OnManagedTasksPortionNeeded and drained by
        /// TaskLoadWorker. A fresh load or an empty page empties it, so stale requests cannot fetch
        /// pages of an old query.
        /// </summary>
        private readonly ConcurrentQueue<ManagedTasksPortionNeeded> _requestQueue = new();
        /// <summary>
        /// Guards the read-advance-write of the paging offset and limit in TaskLoadWorker.
        /// </summary>
        private readonly object _portionRequestLockObject = new();
        /// <summary>
        /// Width of a reference string, set once in the static constructor. GetColumnWidth
        /// multiplies every default column width by it.
        /// </summary>
        private static readonly double _gridColumnMeasureWidth;
        private IEnumerable<ITaskDefinitionViewModel> _taskDefinitionViewModels = [];
        /// <summary>
        /// The last page received. TaskLoadWorker reuses its task definition id, management rules
        /// and statuses so that later pages continue the same query. Its task count tells
        /// OnManagedTasksPortionNeeded whether more pages may be asked for.
        /// </summary>
        private ManagedTasksPortionReceived _lastReceivedTasksPortionEvent;
        /// <summary>
        /// Offset and size of the last requested page; the next page starts at their sum. For
        /// example, after a fresh load 0 + 100 gives offset 100.
        /// </summary>
        private long _lastPortionOffset, _lastPortionLimit;
        /// <summary>
        /// Search text sent with every page request and also used by the local view filter; null or
        /// empty means no search.
        /// </summary>
        private string _searchPhrase;
        private ITaskViewModel _selectedTask;
        private ITaskDefinitionViewModel _selectedTaskDefinition;
        private IPage _currentPage;
        /// <summary>
        /// Cell styles that UpdateStyles looks up and that every new column receives; they stay
        /// null until UpdateStyles has run.
        /// </summary>
        private Style _defaultGridCellStyle, _selectorGridCellStyle;
        private TasksSortFields _tasksSortField;
        private TasksSortDirection _tasksSortDirection;
        private string _tasksSortFieldCustomProperty, _tasksSortFieldCustomPropertyTitle;
        private double _horizontalScrollBarMargin;
        private bool _isCardView, _taskDetailsViewVisible, _tasksLoadInProgress, _allTasksSelected, _allTasksSelectionInProgress, _canUserReorderGridColumns, _isEmptySearchResult, _teamTasksSelected, _overdueTasksFilterVisibility;
        private bool _showShadowForFirstColumn, _showHorizontalShadow, _uploadActionIsInToolbarOverflow, _changeDueDateActionIsInToolbarOverflow, _changeStatusActionIsInToolbarOverflow, _unassignActionIsInToolbarOverflow;

        /// <summary>
        /// Wires the services and takes over the shared task definitions. It sets the default sort
        /// (assign date, descending) and creates the bulk action model and the commands. Last, it
        /// subscribes to events and starts the page worker, whose loop has no end condition.
        /// </summary>
        public TeamTasksViewModel(
            IEventBus eventBus,
            IUserContext userContext,
            IUserService userService,
            IMyTasksViewModel tasksViewModel,
            ITasksManagementService tasksManagementService,
            ITaskManagementService taskManagementService,
            IFeatureService featureService,
            IInteropService interopService,
            ISettingsService settingsService,
            ISyncService syncService,
            IDomainDialogService domainDialogService,
            IAnalyticsService analyticsService,
            IBulkActionsProcessor bulkActionsProcessor,
            IApiGW apiGW,
            TeamTaskFactory taskFactory,
            ReassignTeamTaskVMFactory reassignTeamTaskVMFactory,
            TeamTasksFiltersVMFactory tasksFilterVMFactory,
            IFilterSetService<ManagedTasksFilterSet> filterSetService,
            GetMoreViewModelFactory getMoreViewModelFactory,
            ILogger logger) : base(eventBus, userContext, logger)
        {
            _userService = userService;
            _tasksViewModel = tasksViewModel;
            _tasksManagementService = tasksManagementService;
            _taskManagementService = taskManagementService;
            _featureService = featureService;
            _interopService = interopService;
            _settingsService = settingsService;
            _syncService = syncService;
            _domainDialogService = domainDialogService;
            _taskFactory = taskFactory;
            _reassignTeamTaskVMFactory = reassignTeamTaskVMFactory;
            // Team tasks are listed under the same task definitions as the user's own tasks.
            _taskDefinitions = tasksViewModel.TaskDefinitions;
            // Starts with an empty filter list so that the quick filter properties and
            // FiltersAppliedCount can read FilterSet before any filter dialog has been shown.
            FilterSet = new FilterSet { Filters = [] };
            CanUserReorderGridColumns = true;
            SetDefaultSorting();
            // The get-more model gets zero counts and ViewScroledToEnd, which is always false in
            // this class.
            GetMoreViewModel = getMoreViewModelFactory(() => (0, 0, ViewScroledToEnd));

            // Bulk actions receive callbacks for assign-to-me, due date change, reassign and
            // unassign, plus the preparation steps where they exist. The last callback reloads
            // from the first page without keeping a selected task.
            BulkActionsViewModel = new BulkActionsViewModel(EventBus, true, UserContext, analyticsService, Logger, bulkActionsProcessor,
                BulkTaskAssignToMe, BulkTasksChangeDueDate, BulkTasksChangeDueDatePreparation, null, null, null,
                BulkTasksReassign, BulkTasksReassignPreparation, BulkTaskUnassign, null, null,
                () => LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None));

            // These commands only announce the switch on the bus. This model learns which tab is
            // shown from TasksViewStateChanged, which sets IsTeamTasksSelected.
            SwitchToMyTasksCommand = new ActionCommand<ITasksViewModel>(() => EventBus.Publish(new SwitchToMyTasksRequested()), this, UICommands.SwitchToMyTasks);
            SwitchToTeamTasksCommand = new ActionCommand<ITasksViewModel>(() => EventBus.Publish(new SwitchToTeamTasksRequested()), this, UICommands.SwitchToTeamTasks);
            // The card or table choice is saved in settings first and then broadcast.
            // OnViewModeToggled applies it and ignores the event when the view already matches.
            ToggleViewCommand = new ParameteredRelayCommand<ITasksViewModel, bool>(async isCardView =>
            {
                var settings = await _settingsService.GetSettingsAsync();
                await _settingsService.UpdateSettings(settings with { TaskCardViewActive = isCardView });
                EventBus.Publish(new ViewModeToggled(isCardView));
            }, this, UICommands.TasksToggleView);
            // Team tasks are sorted by the server, so a new sort reloads the list.
            ChangeSortFieldCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortFields>(async sortField =>
            {
                TasksSortField = sortField;
                await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
            }, this, UICommands.TasksChangeSortField);
            // The backing field is set directly because the TasksSortDirection setter runs this
            // command when the value changes, which would re-enter it.
            ChangeSortDirectionCommand = new ParameteredRelayCommand<ITasksViewModel, TasksSortDirection>(async sortDirection =>
            {
                _tasksSortDirection = sortDirection;
                OnPropertyChanged(nameof(TasksSortDirection));
                await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
            }, this, UICommands.TasksChangeSortDirection);
            CloseTaskDetailsViewCommand = new ActionCommand<ITasksViewModel>(() => TaskDetailsViewVisible = false, this, UICommands.TasksCloseTaskDetailsView);
            // Both navigation commands check their enabled flags first, and those flags keep the
            // index inside the list: index 0 cannot move left and the last index cannot move
            // right.
            NavigateLeftCommand = new ActionCommand<ITasksViewModel>(() => { if (NavigateLeftCommandEnabled) SelectedTask = Tasks[Tasks.IndexOf(SelectedTask) - 1]; }, this, UICommands.Unknown);
            NavigateRightCommand = new ActionCommand<ITasksViewModel>(() => { if (NavigateRightCommandEnabled) SelectedTask = Tasks[Tasks.IndexOf(SelectedTask) + 1]; }, this, UICommands.Unknown);
            // Each quick filter toggle flips a flag stored on FilterSet and reloads from the first
            // page, because FilterSet is part of the page query sent to the server.
            ToggleOpenTasksFilterCommand = new ActionCommand<ITasksViewModel>(async () => { OpenTasksFilterApplied = !OpenTasksFilterApplied; await UpdateFiltering(); }, this, UICommands.TasksToggleOpenFilter);
            ToggleOverdueTasksFilterCommand = new ActionCommand<ITasksViewModel>(async () => { OverdueTasksFilterApplied = !OverdueTasksFilterApplied; await UpdateFiltering(); }, this, UICommands.TasksToggleOverdueFilter);
            ToggleUnassignedTasksFilterCommand = new ActionCommand<ITasksViewModel>(async () => { UnassignedTasksFilterApplied = !UnassignedTasksFilterApplied; await UpdateFiltering(); }, this, UICommands.TasksToggleUnassignedFilter);
            ToggleAssignedToMeTasksFilterCommand = new ActionCommand<ITasksViewModel>(async () => { AssignedToMeTasksFilterApplied = !AssignedToMeTasksFilterApplied; await UpdateFiltering(); }, this, UICommands.TasksToggleAssignedToMeFilter);
            ToggleAssignedToOthersTasksFilterCommand = new ActionCommand<ITasksViewModel>(async () => { AssignedToOthersTasksFilterApplied = !AssignedToOthersTasksFilterApplied; await UpdateFiltering(); }, this, UICommands.TasksToggleAssignedToOthersFilter);
            OpenFiltersDialogCommand = new ActionCommand<ITasksViewModel>(async () =>
            {
                // A new filters model is built each time the dialog opens, with a provider that is
                // handed this model together with the feature, gateway and user services.
                var filtersViewModel = tasksFilterVMFactory(filterSetService, new TeamTaskFilterSetProvider(this, _featureService, apiGW, _userService));
                // The team filters load their data themselves, so the dialog is not told they are loaded.
                if (_domainDialogService.ShowFiltersDialog(filtersViewModel, false))
                    await ApplyFilters(filtersViewModel);
            }, this, UICommands.TeamTasksOpenFiltersDialog);
            // Selecting all asks for every remaining portion; each arriving portion selects its tasks.
            ToggleSelectAllCommand = new ActionCommand<ITasksViewModel>(() =>
            {
                // AllTasksSelected is read as already set when this runs; SelectAllCommand sets it
                // before calling. Every loaded task copies the flag. Selecting also marks a
                // select-all as in progress and asks for the next page with LoadAll set.
                Tasks.Iter(task => task.IsSelected = AllTasksSelected);
                AllTasksSelectionInProgress = AllTasksSelected;
                if (AllTasksSelected) EventBus.Publish(new ManagedTasksPortionNeeded(true));
            }, this, UICommands.TasksToggleSelectAll);
            SelectAllCommand = new ActionCommand<ITasksViewModel>(() =>
            {
                // Does nothing when everything is already selected, so a repeated select-all does
                // not start a second chain of page requests.
                if (AllTasksSelected) return;
                AllTasksSelected = true;
                ToggleSelectAllCommand.Execute(this);
            }, this, UICommands.TasksSelectAll);

            SubscribeEvents();
            // The worker runs on a pool thread, checking the request queue every 100 ms. It is
            // started once and never awaited.
            _ = Task.Run(TaskLoadWorker);
        }

        public ITasksCardViewPage CardViewPage { get; set; }
        public ITasksTableViewPage TableViewPage { get; set; }
        public ITaskDefinitionViewModel AllTasksTD { get => _tasksViewModel.AllTasksTD; set => _tasksViewModel.AllTasksTD = value; }
        public IBulkActionsViewModel BulkActionsViewModel { get; }
        public IGetMoreViewModel GetMoreViewModel { get; }
        public IFiltersSet FilterSet { get; private set; }
        public ObservableCollection<DataGridColumn> Columns { get; private set; }
        public ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomProperties { get; private set; }
        public ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomPropertiesForCardView { get; private set; }
        public ITaskDefinitionViewModel TaskDefinitionFilterViewModel => SelectedTaskDefinition;
        public long TasksSortFieldCustomPropertyId { get; set; }
        public SemaphoreSlim TDLoadSemaphore => _tasksViewModel.TDLoadSemaphore;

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
        /// Changes one task's due date through the task service, using the DTO wrapped by the team
        /// task view model.
        /// </summary>
        private async Task BulkTasksChangeDueDate(ITaskViewModel task, DateTime newDueDate, CancellationToken cancellationToken)
        {
            await _taskManagementService.ChangeTaskDueDate(GetTaskModel(task), newDueDate, true, cancellationToken);
        }

        /// <summary>
        /// Shows the due date dialog once for the whole batch, and its result is the date for the
        /// batch. An empty batch skips the dialog and returns None.
        /// </summary>
        private async Task<Option<DateTime>> BulkTasksChangeDueDatePreparation(IEnumerable<ITaskViewModel> tasks)
        {
            return tasks.HeadOrNone()
                .Match(
                    firstTask =>
                    {
                        return _domainDialogService.ShowChangeDueDateDialog();
                    },
                    () => Option<DateTime>.None
                );
        }

        /// <summary>
        /// Reassigning needs a connection: when offline it shows the no-internet dialog and returns
        /// None. Otherwise the reassign dialog is built from the first task's definition, assignee
        /// and id, and its result is the single assignee id returned for the batch.
        /// </summary>
        private async Task<Option<long>> BulkTasksReassignPreparation(IEnumerable<ITaskViewModel> tasks)
        {
            if (!_interopService.GetInternetConnectionState())
            {
                ContextlessViewModelBase.GetNoInternetDialog(EventBus, ContextlessViewModelBase.GetNoInternetDialogRequest())
                    .ShowDialogEx();
                return Option<long>.None;
            }

            return tasks.HeadOrNone()
                .Match(
                    firstTask =>
                    {
                        return _domainDialogService.ShowReassignDialog(_reassignTeamTaskVMFactory(firstTask.TaskDefinition, firstTask.AssigneeId, firstTask.TaskId));
                    },
                    () => Option<long>.None
                );
        }

        /// <summary>
        /// A false result from the service is turned into an exception, so the failure reaches
        /// whoever runs the bulk action. Only a successful reassign publishes TaskReassigned.
        /// </summary>
        private async Task BulkTasksReassign(ITaskViewModel task, long newAssigneeId, CancellationToken cancellationToken)
        {
            var taskReassigned = await _taskManagementService.ReassignTask(GetTaskModel(task), newAssigneeId, true, cancellationToken);
            if (!taskReassigned)
            {
                throw new Exception("Team task reassign failed");
            }

            EventBus.Publish(new TaskReassigned(task.TaskId));
        }

        private async Task BulkTaskAssignToMe(ITaskViewModel task, CancellationToken cancellationToken)
        {
            await _taskManagementService.AssignTaskToMe(GetTaskModel(task), true, cancellationToken);
        }

        private async Task BulkTaskUnassign(ITaskViewModel task, CancellationToken cancellationToken)
        {
            await _taskManagementService.UnassignTask(GetTaskModel(task), true, cancellationToken);
        }

        /// <summary>
        /// Team task view models wrap the DTO that the task services expect; each bulk callback
        /// reaches that DTO through this method.
        /// </summary>
        private static TaskDTO GetTaskModel(ITaskViewModel task) => (task as TeamTaskViewModel).Model;

        /// <summary>
        /// Exposes the same semaphore that LoadContentAsync holds while it loads.
        /// </summary>
        internal SemaphoreSlim TaskLoadSemaphore => _taskLoadSemaphore;

        /// <summary>
        /// All subscriptions are scoped to the user context. Connectivity, language and
        /// page-request events are gated on IsTeamTasksSelected, so they are ignored while the
        /// own-tasks tab is shown. Task change events reach LoadContentAsync, which returns early
        /// on that tab. Page results are applied regardless.
        /// </summary>
        private void SubscribeEvents()
        {
            EventBus.Subscribe<TasksViewStateChanged>(@event => IsTeamTasksSelected = @event.TeamTasksSelected,
                    scope: UserContext, lifetime: SubscriptionLifetime.Scoped)
                .Subscribe<TaskUnSelected>(@event => AllTasksSelected = false, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<ManagedTaskReassigned>(OnTaskReassigned, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<ManagedTaskDueDateChanged>(OnTaskDueDateChanged, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<ManagedTaskAssignedToMe>(OnTaskAssignedToMe, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<ManagedTaskUnassigned>(OnTaskUnassigned, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<ViewModeToggled>(OnViewModeToggled, lifetime: SubscriptionLifetime.Scoped, scope: UserContext)
                .Subscribe<InternetConnectionStateChanged>(
                    async @event =>
                    {
                        // Bindings refresh first so connection-dependent text such as
                        // NoTasksAvailableMessage updates. A regained connection then reloads from
                        // the first page.
                        InvalidateAll();
                        if (!@event.Available)
                        {
                            NegativeNotification(NotificationTypes.InternetConnectionNotAvailable);
                        }
                        else
                        {
                            await LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None);
                        }
                    },
                    @event => IsTeamTasksSelected,
                    SubscriptionLifetime.Scoped,
                    UserContext
                ).Subscribe<LanguageChanged>
                (@event => UIInvokeAsync(
                        async () => await LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None)),
                    @event => IsTeamTasksSelected,
                    scope: UserContext,
                    lifetime: SubscriptionLifetime.Scoped)
                .Subscribe<ManagedTasksPortionReceived>(OnManagedTasksPortionReceived,
                    scope: UserContext,
                    lifetime: SubscriptionLifetime.Scoped
                ).Subscribe<ManagedTasksPortionNeeded>(OnManagedTasksPortionNeeded,
                    @event => IsTeamTasksSelected,
                    scope: UserContext,
                    lifetime: SubscriptionLifetime.Scoped
                );
        }

        /// <summary>
        /// Applies one page of tasks. During a fresh load (TasksLoadInProgress) every DTO gets a
        /// new view model and the list is cleared and refilled. Otherwise, DTOs already listed
        /// under the same Id only have their Model replaced, and the rest are appended as new view
        /// models.
        /// </summary>
        private void OnManagedTasksPortionReceived(ManagedTasksPortionReceived @event)
        {
            // Stored first, so TaskLoadWorker builds the next request from this page's query and
            // OnManagedTasksPortionNeeded can see whether this page was empty.
            _lastReceivedTasksPortionEvent = @event;

            // Pairs each DTO with the view model already listed under the same Id, or with None.
            var taskVMsPair = @event.TasksDTO.Tasks.Map(taskDTO =>
            {
                return Tasks.Find(taskVM => taskVM.Id == taskDTO.Id)
                    .Match
                    (
                        taskVM => (taskDTO, Some(taskVM)),
                        () => (taskDTO, Option<ITaskViewModel>.None)
                    );
            });

            // On a fresh load every pair counts as unknown, so taskDTOsToAdd ends up empty. On a
            // follow-up page only pairs without a view model are unknown. For example, a page with
            // ids 1, 2 and 3 where 2 is already listed creates models for 1 and 3 and updates the
            // Model of 2.
            var unknownTaskDTOs = TasksLoadInProgress ? taskVMsPair : taskVMsPair.Filter(pair => pair.Item2.IsNone);
            var taskDTOsToAdd   = taskVMsPair.Except(unknownTaskDTOs);

            var newTaskVMs = unknownTaskDTOs
                .Map(pair =>
                {
                    // Each new view model gets the definition view model whose id matches the
                    // DTO's definition id, or null when none matches.
                    var newTaskVM = _taskFactory(
                        pair.Item1,
                        _taskDefinitionViewModels
                            .Find(tdVM => tdVM.TaskDefinitionId == pair.Item1.TaskDefinitionId)
                            .MatchUnsafe(a => a, () => null));

                    return newTaskVM;
                })
                .ToArray();

            // Captured before the load flag is cleared below, because only a fresh load reinstalls
            // the view filter.
            var refreshFilter = TasksLoadInProgress;

            // The collection changes on the UI thread. The old list is cleared in the same step
            // that the first page is added.
            UIInvoke(() =>
            {
                if (TasksLoadInProgress) Tasks.Clear();
                _tasks.AddRange(newTaskVMs);
            });

            // Tasks that are already listed keep their view model, including its selection state,
            // and only take the newer DTO.
            taskDTOsToAdd.Iter(pair => pair.Item2
                .IfSome(VM => (VM as TeamTaskViewModel).Model = pair.Item1)
            );

            // A page fetched for select-all selects every task it carried, new or existing, so the
            // selection grows page by page.
            if (@event.LoadAll)
            {
                newTaskVMs.Iter(VM => VM.IsSelected = true);
                taskDTOsToAdd
                    .Map(a => a.Item2)
                    .Somes()
                    .Iter(VM => VM.IsSelected = true);
            }

            // After a fresh load a second reset request follows the new list. The load flag is
            // then cleared, which hides the placeholder and lets the navigation commands run
            // again.
            if (TasksLoadInProgress) EventBus.Publish(new TasksViewResetRequested());

            if(TasksLoadInProgress)TasksLoadInProgress = false;

            // An empty list counts as an empty search result only when a search phrase is set.
            IsEmptySearchResult = !string.IsNullOrEmpty(_searchPhrase) && !Tasks.Any();
            UpdateSorting();
            UpdateFilter(refreshFilter);
            // Selection is restored last so that the lookup searches the list that was just
            // rebuilt.
            UpdateTaskSelection(@event.SelectedTaskContext);
            InvalidateAll();
        }

        /// <summary>
        /// Queues a request only when no page request is in flight and the last page held tasks; an
        /// empty last page means the end of the list was reached. A request arriving while another
        /// runs is dropped, not queued.
        /// </summary>
        private void OnManagedTasksPortionNeeded(ManagedTasksPortionNeeded @event)
        {
            if (TaskPortionRequestSemaphore.CurrentCount > 0 && _lastReceivedTasksPortionEvent?.TasksDTO.Tasks?.Length > 0 )
            {
                _requestQueue.Enqueue(@event);
            }
        }

        /// <summary>
        /// Loops without end, taking at most one request every 100 ms. Each request fetches the
        /// next 100 tasks after the last requested page. It uses the current filters, sort and
        /// search, but the definition, rules and statuses of the last received page.
        /// </summary>
        private async Task TaskLoadWorker()
        {
            while (true)
            {
                await Task.Delay(100);

                if (_requestQueue.TryDequeue(out var @event))
                    try
                    {
                        await TaskPortionRequestSemaphore.WaitAsync();

                        // The offset advances under the lock. For example, offset 100 with limit
                        // 100 gives a new offset of 200, which is then stored for the following
                        // request.
                        long newOffset;
                        lock (_portionRequestLockObject)
                        {
                            newOffset  = _lastPortionOffset + _lastPortionLimit;
                            _lastPortionLimit = 100;
                            _lastPortionOffset = newOffset;
                        }

                        var portion = await _tasksManagementService.GetTasksPortion(
                            tasksSearchDTO: _tasksManagementService.GetTaskSearchDTO(
                                _userService.SyncSettings.Match(a => a.ContactId, () => 0),
                                FilterExtensions.GetTdIdsToRequest(_lastReceivedTasksPortionEvent.TaskDefinitionId, GetTDIds(),
                                    FilterSet, _featureService.IsFeatureAvaiable(AppFeatures.TD_filtering_windows_opx485)),
                                _lastReceivedTasksPortionEvent.ManagementRules, _lastReceivedTasksPortionEvent.TaskStatuses,
                                FilterSet, TasksSortField, TasksSortDirection, TasksSortFieldCustomPropertyId,
                                _searchPhrase, 100, newOffset),
                            taskDefinitionId: _lastReceivedTasksPortionEvent.TaskDefinitionId,
                            managementRules: _lastReceivedTasksPortionEvent.ManagementRules,
                            statuses: _lastReceivedTasksPortionEvent.TaskStatuses,
                            selectedTaskContext: Option<SelectedTaskContext>.None,
                            loadAll: @event.LoadAll,
                            cancellationToken: CancellationTokenSource?.Token ?? CancellationToken.None
                        );

                        // An empty page ends a select-all run and discards queued requests, since
                        // there is nothing left to load. A null Tasks array does not compare equal
                        // to 0 here, so it goes to the LoadAll branch.
                        if (portion.Tasks?.Length == 0)
                        {
                            AllTasksSelectionInProgress = false;
                            while (_requestQueue.TryDequeue(out var _))
                            {
                            }
                        }
                        else if (@event.LoadAll)
                        {
                            // For select-all, each non-empty page asks for the next one at once,
                            // so pages keep coming until an empty one arrives.
                            EventBus.Publish(new ManagedTasksPortionNeeded(true));
                        }
                    }
                    catch
                    {
                        // Any failure clears both the load flag and the select-all flag, so
                        // neither stays set after a failed request.
                        TasksLoadInProgress = false;
                        AllTasksSelectionInProgress = false;
                    }
                    finally
                    {
                        // Released on every path, so the next queued request can run even after a
                        // failure.
                        TaskPortionRequestSemaphore.Release();
                    }
            }
        }

        /// <summary>
        /// Ids of every loaded definition except the all-tasks entry. They go to the request
        /// builder and to the count query.
        /// </summary>
        private long[] GetTDIds() =>
            _tasksViewModel.TaskDefinitions
                .Filter(td => td.TaskDefinitionId != _tasksViewModel.AllTasksTD.TaskDefinitionId)
                .Map(td => td.TaskDefinitionId)
                .ToArray();

        /// <summary>
        /// Replaces the whole filter set with the dialog's and reloads from the first page without
        /// keeping a selection. It then refreshes the card view's custom property sort marks.
        /// </summary>
        private async Task ApplyFilters(IFiltersViewModel filtersViewModel)
        {
            FilterSet = filtersViewModel.FilterSet;
            await LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None);
            UpdateSortingOnViews();
            InvalidateAll();
        }

        /// <summary>
        /// Each managed task change reloads from the first page and keeps the open task when the
        /// details panel is visible.
        /// </summary>
        private async Task OnTaskDueDateChanged(ManagedTaskDueDateChanged @event)
        {
            await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
        }

        private async Task OnTaskAssignedToMe(ManagedTaskAssignedToMe @event)
        {
            await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
        }

        private async Task OnTaskUnassigned(ManagedTaskUnassigned @event)
        {
            await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
        }

        private async Task OnTaskReassigned(ManagedTaskReassigned @event)
        {
            await LoadContentAsync(GetSelectedTDId(), GetSelectedTask());
        }

        /// <summary>
        /// An id of -1 maps to None, meaning no single definition. With None, the columns include
        /// the type column and the overdue filter's visibility is derived from all definitions.
        /// </summary>
        private Option<long> GetSelectedTDId()
        {
            return SelectedTaskDefinition.TaskDefinitionId == -1 ? Option<long>.None : SelectedTaskDefinition.TaskDefinitionId;
        }

        /// <summary>
        /// A selection is kept across a reload only while its details panel is open; otherwise the
        /// reload drops it.
        /// </summary>
        private Option<SelectedTaskContext> GetSelectedTask()
        {
            return TaskDetailsViewVisible
                ? Some(new SelectedTaskContext(SelectedTask.TaskId, SelectedTask.HistorySelected))
                : Option<SelectedTaskContext>.None;
        }

        /// <summary>
        /// Raises the applied filter count first so its bindings update right away, then reloads
        /// from the first page.
        /// </summary>
        private async Task UpdateFiltering()
        {
            OnPropertyChanged(nameof(FiltersAppliedCount));
            await LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None);
        }

        private void OnViewModeToggled(ViewModeToggled @event)
        {
            if (IsCardView == @event.CardViewActive)
                return;

            UIInvoke(() =>
            {
                IsCardView = @event.CardViewActive;
                SetCurrentPage();
            });
        }

        public IPage                                           CurrentPage                           { get => _currentPage; private set { _currentPage = value; OnPropertyChanged();}}
        public int                                             FiltersAppliedCount                   => FilterSet.GetAppliedFiltersCount();
        public bool                                            HideCompleted                         => false;
        public bool                                            IsAscendingSorting                    => TasksSortDirection == TasksSortDirection.Ascending;
        public bool                                            IsDescendingSorting                   => TasksSortDirection == TasksSortDirection.Descending;
        public bool                                            IsCardView                            { get => _isCardView; set { _isCardView = value; OnPropertyChanged();  OnPropertyChanged(nameof(SwitchToCardViewEnabled));  OnPropertyChanged(nameof(SwitchToTableViewEnabled));}}
        public bool                                            IsManaged                             => true;
        public bool                                            IsShowHideClosedTasksButtonVisible    => false;
        public bool                                            SortByTDVisible                       => SelectedTaskDefinition?.TaskDefinitionId == -1;
        /// <summary>
        /// Filters this view does not offer read false and ignore writes, so shared code can set
        /// them without effect.
        /// </summary>
        public bool                                            NotUploadedTasksFilterApplied         { get => false; set { } }
        public bool                                            OpenTasksFilterApplied                { get => FilterSet.Open; set { FilterSet.Open = value; OnPropertyChanged(); } }
        public bool                                            OpenTasksFilterVisibility             => true;
        public bool                                            OverdueTasksFilterApplied             { get => FilterSet.Overdue; set { FilterSet.Overdue = value; OnPropertyChanged(); } }
        public bool                                            OverdueTasksFilterVisibility          { get => _overdueTasksFilterVisibility; set { _overdueTasksFilterVisibility = value; OnPropertyChanged(); } }
        public bool                                            PlaceholderVisible                    => TasksLoadInProgress;

        public ITaskViewModel SelectedTask
        {
            get => _selectedTask;
            set
            {
                // While a load runs with the details panel open, a null selection is ignored. The
                // panel keeps its task while the list is cleared and refilled.
                if (TasksLoadInProgress && TaskDetailsViewVisible && value == null)
                    return;
                _selectedTask = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A different definition resets the sort to the default. On the team tab it also resets
        /// the filters and starts a reload that is not awaited. Bulk selection is cleared and the
        /// columns are resized. The scroll bar margin and frozen column count are recomputed on
        /// every set, even when the value is unchanged.
        /// </summary>
        public ITaskDefinitionViewModel SelectedTaskDefinition
        {
            get => _selectedTaskDefinition;
            set
            {
                var valueChanged = _selectedTaskDefinition != value;
                _selectedTaskDefinition = value;
                OnPropertyChanged();
                if (value != null && valueChanged)
                {
                    SetDefaultSorting();
                    // Raised by hand because SetDefaultSorting writes the direction's backing
                    // field, which raises nothing.
                    OnPropertyChanged(nameof(TasksSortDirection));

                    if (IsTeamTasksSelected)
                    {
                        ResetTasksFilters();
                        // Not awaited, so the setter returns while the load runs. If a load is
                        // already in progress, this call returns at once.
                        LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None);
                    }
                    BulkActionsViewModel.ClearSelectionCommand.Execute(BulkActionsViewModel);

                    UIInvoke(() => ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth));
                }

                UIInvoke(() =>
                {
                    HorizontalScrollBarMargin = (this as ITasksViewModel).GetGridHorizontalScrollBarLeftMargin();
                    TableViewPage.FrozenColumnCount = (this as ITasksViewModel).CalculateFrozenColumnsCount();
                });
            }
        }

        public bool                                                   SwitchToCardViewEnabled               => !IsCardView;
        public bool                                                   SwitchToTableViewEnabled              => IsCardView;
        public ObservableCollection<ITaskDefinitionViewModel>         TaskDefinitions                       => _taskDefinitions;

        /// <summary>
        /// Hiding the panel clears the selected task's history flag; otherwise GetSelectedTask
        /// would carry that flag into the next reload.
        /// </summary>
        public bool TaskDetailsViewVisible
        {
            get => _taskDetailsViewVisible;
            set
            {
                _taskDetailsViewVisible = value;
                if (!TaskDetailsViewVisible && SelectedTask != null)
                {
                    SelectedTask.HistorySelected = false;
                }
                OnPropertyChanged();
                InvalidateAll();
            }
        }

        public ObservableCollection<ITaskViewModel>                   Tasks                                 => _tasks;
        public bool                                                   ViewScroledToEnd                      => false;
        public Option<ItemCollection>                                 CardViewItems                         => CardViewPage?.Items ?? None;

        /// <summary>
        /// Raises every property derived from the load flag, so the placeholder, the empty message
        /// and the navigation buttons update together.
        /// </summary>
        public bool TasksLoadInProgress
        {
            get => _tasksLoadInProgress;
            set
            {
                _tasksLoadInProgress = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PlaceholderVisible));
                OnPropertyChanged(nameof(ShowNoTasksMessage));
                OnPropertyChanged(nameof(NavigateLeftCommandEnabled));
                OnPropertyChanged(nameof(NavigateRightCommandEnabled));
            }
        }

        /// <summary>
        /// Setting a different direction here also runs ChangeSortDirectionCommand, which reloads
        /// the list. Internal code writes the backing field instead to avoid that reload.
        /// </summary>
        public TasksSortDirection TasksSortDirection
        {
            get => _tasksSortDirection;
            set
            {
                var valueChanged = TasksSortDirection != value;
                _tasksSortDirection = value;
                OnPropertyChanged();
                if (valueChanged)
                {
                    ChangeSortDirectionCommand.Execute(value);
                }
            }
        }

        public TasksSortFields TasksSortField
        {
            get => _tasksSortField;
            set
            {
                _tasksSortField = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds a binding path with an index in brackets. When it changes to a non-empty value
        /// while a definition is selected, the number in the first brackets picks an entry from
        /// CustomProperties ordered by Id. That entry's title and id become the sort key, and the
        /// list reloads. For example, "CustomPropertiesViewModels[2].ParsedValue" splits into
        /// "CustomPropertiesViewModels", "2" and ".ParsedValue", which gives index 2.
        /// </summary>
        public string TasksSortFieldCustomProperty
        {
            get => _tasksSortFieldCustomProperty;
            set
            {
                var valueChanged = TasksSortFieldCustomProperty != value;
                _tasksSortFieldCustomProperty = value;
                if (valueChanged && SelectedTaskDefinition != null && !string.IsNullOrEmpty(value))
                {
                    value.Split('[', ']').Skip(1).HeadOrNone().IfSome(textIndex =>
                    {
                        if (int.TryParse(textIndex, out var index))
                        {
                            var customProperty = CustomProperties.OrderBy(a => a.CustomProperty.Id).ToArray()
                                .ElementAt(index);
                            TasksSortFieldCustomPropertyTitle = customProperty.CustomProperty.Title;
                            TasksSortFieldCustomPropertyId = customProperty.CustomProperty.PropertyId;
                            // Reuses the sort field command with the current field only to reload,
                            // now with the new custom property id.
                            ChangeSortFieldCommand.Execute(TasksSortField);
                        }
                    });
                }
                OnPropertyChanged();
            }
        }

        public string TasksSortFieldCustomPropertyTitle { get => _tasksSortFieldCustomPropertyTitle; set { _tasksSortFieldCustomPropertyTitle = value; OnPropertyChanged(); } }

        public bool UnreadTasksFilterApplied                  { get => false; set { } }

        public bool CanUserReorderGridColumns { get => _canUserReorderGridColumns; private set { _canUserReorderGridColumns = value; OnPropertyChanged(); }}

        public bool ShowShadowForFrozenColumn                 { get { return _showShadowForFirstColumn; } set { _showShadowForFirstColumn = value; OnPropertyChanged(); } }
        public bool ShowHorizontalShadow                      { get { return _showHorizontalShadow; } set { _showHorizontalShadow = value; OnPropertyChanged(); } }

        public double HorizontalScrollBarMargin
        {
            get { return _horizontalScrollBarMargin; }
            set
            {
                _horizontalScrollBarMargin = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Changing the tab flag refreshes all bindings but does not start a load by itself.
        /// </summary>
        public bool                                                   IsTeamTasksSelected                   { get => _teamTasksSelected; set { _teamTasksSelected = value; InvalidateAll(); } }

        public string                                                 TasksLabel                            => _userService.SyncSettings.Match(a => a.TasksTabName, () => ResourceHandler.GetResource<string>("Tasks.TabLabel"));
        public string                                                 MyTasksTabLabel                       => $"{ResourceHandler.GetResource<string>("My")} {TasksLabel}";
        public string                                                 TeamTasksTabLabel                     => $"{ResourceHandler.GetResource<string>("Team")} {TasksLabel}";

        public bool AllTasksSelected { get => _allTasksSelected; set { _allTasksSelected = value; OnPropertyChanged(); } }

        public bool UnreadTasksFilterVisible                  => false;

        public bool NotUploadedTasksFilterVisible             => false;

        public bool UnassignedTasksFilterApplied              { get => FilterSet.Unassigned; set { FilterSet.Unassigned = value; OnPropertyChanged(); } }

        public bool UnassignedTasksFilterVisibility           => true;

        public bool AssignedToMeTasksFilterApplied            { get => FilterSet.AssignedToMe; set { FilterSet.AssignedToMe = value; OnPropertyChanged(); } }

        public bool AssignedToMeTasksFilterVisibility         => true;

        public bool AssignedToOthersTasksFilterApplied        { get => FilterSet.AssignedToOthers; set { FilterSet.AssignedToOthers = value; OnPropertyChanged(); } }

        public bool AssignedToOthersTasksFilterVisibility     => true;

        /// <summary>
        /// Both navigation flags are off during a load and while the panel is closed. Otherwise
        /// left is on when an earlier task exists, and right when a later one exists.
        /// </summary>
        public bool NavigateLeftCommandEnabled
        {
            get => !TasksLoadInProgress && TaskDetailsViewVisible && Tasks.IndexOf(SelectedTask) > 0;
        }
        public bool NavigateRightCommandEnabled
        {
            get => !TasksLoadInProgress && TaskDetailsViewVisible && Tasks.IndexOf(SelectedTask) < (Tasks.Count - 1);
        }

        /// <summary>
        /// Counts the filtered collection view rather than Tasks, so a list whose tasks are all
        /// filtered out also shows the message. With a search phrase set, or when no view exists,
        /// it is false.
        /// </summary>
        public bool ShowNoTasksMessage
        {
            get => !PlaceholderVisible && string.IsNullOrEmpty(_searchPhrase) && GetDefaultView(Tasks).Match(view => view.Count == 0, () => false);
        }

        /// <summary>
        /// Offline, the message asks for a connection and names the tasks tab, which is empty when
        /// there are no sync settings. Online, it places the lower-cased tab label between two
        /// resource texts.
        /// </summary>
        public string NoTasksAvailableMessage
        {
            get => !NoInternetConnection
                ? $"{GetResource("Tasks.TeamTasksEmptyScreenText1")} {TasksLabel.ToLower()} {GetResource("Tasks.TeamTasksEmptyScreenText2")}"
                : $"{GetResource("Misc.InternetRequiredToWorkWithMessage")} {_userService.SyncSettings.Match(a=>a.TasksTabName, () => string.Empty)}";
        }

        public bool NoInternetConnection => !_interopService.GetInternetConnectionState();
        public void ClearSelection()
        {
        }

        public ITaskDefinitionViewModel GetTaskDefinitionViewModel
        (
            TaskDefinition model,
            IEnumerable<MyTaskStatus> statuses,
            IEnumerable<TaskDefinitionCustomProperty> customProperties,
            ITasksViewModel tasksViewModel,
            IFormViewModel formViewModel
        )
        {
            throw new NotImplementedException("GetTaskDefinitionViewModel is not supported in TeamTasksViewModel");
        }
                
        /// <summary>
        /// Looks up both cell styles on the table page through the UI thread. Columns built before
        /// this call get null styles.
        /// </summary>
        public void UpdateStyles()
        {
            _defaultGridCellStyle = this.UIInvoke(() => TableViewPage.FindResource("CellStyle") as Style);
            _selectorGridCellStyle = this.UIInvoke(() => TableViewPage.FindResource("SelectorCellStyle") as Style);
        }

        /// <summary>
        /// Starts a fresh query at offset 0, for one definition or, with None, for no single one.
        /// It returns without waiting during another load and does nothing on the own-tasks tab.
        /// Otherwise it shows the placeholder, drops queued page requests, fetches management rules
        /// and starts a background count refresh. It then rebuilds custom properties and columns
        /// and requests the first 100 tasks. OnManagedTasksPortionReceived replaces the list and
        /// ends the placeholder.
        /// </summary>
        public async Task LoadContentAsync(Option<long> taskDefinitionId, Option<SelectedTaskContext> selectedTaskToKeep)
        {
            // Checked before the try block, so this early return never releases a semaphore it did
            // not take.
            if (_taskLoadSemaphore.CurrentCount == 0)
            {
                return;
            }
            try
            {
                await _taskLoadSemaphore.WaitAsync();
                
                // Returns inside the try block so that the finally block still releases the
                // semaphore.
                if (!IsTeamTasksSelected) return;
                
                this.UIInvoke(() => TasksLoadInProgress = true);
                EventBus.Publish(new TasksViewResetRequested());
                
                // Queued requests belong to the previous query. Dropping them keeps follow-up
                // pages of old results out of the new list.
                while (_requestQueue.TryDequeue(out var _))
                {
                }

                // A new token source for this load. TaskLoadWorker reads the same property for its
                // follow-up pages.
                CancellationTokenSource = new CancellationTokenSource();
                var tdIdsTorequest = FilterExtensions.GetTdIdsToRequest(taskDefinitionId, GetTDIds(), FilterSet, _featureService.IsFeatureAvaiable(AppFeatures.TD_filtering_windows_opx485));
                // Management rules for the definitions to request are fetched first, because both
                // the search DTO and the page request below take them.
                var managementRules = await _tasksManagementService.GetTaskDefinitionsMetadata(tdIdsTorequest, false, CancellationTokenSource?.Token ?? CancellationToken.None);
                
                // Counts are refreshed without being awaited. The all-tasks entry gets the sum
                // (counters of 3 and 5 give 8), and each listed definition gets its own count.
                _ = Task.Run(async () =>
                {
                    var taskStatusCounters = await _tasksManagementService.GetTaskDefinitionsMetadata(GetTDIds(), true, CancellationTokenSource?.Token ?? CancellationToken.None);
                    _tasksViewModel.AllTasksTD.TasksCount = taskStatusCounters.Items.Aggregate(0L, (total, next) => total + next.Count);
                    
                    taskStatusCounters.Items.Iter(counter =>
                        _tasksViewModel.TaskDefinitions
                            .Find(tdVM => tdVM.TaskDefinitionId == counter.TaskDefinitionId).IfSome(tdVM =>
                            {
                                taskStatusCounters.Items.Find(rule => rule.TaskDefinitionId == counter.TaskDefinitionId)
                                    .IfSome(rule => tdVM.TasksCount = rule.Count);
                            })
                    );
                });

                // Snapshot of the definitions that new task view models and custom properties are
                // matched against.
                _taskDefinitionViewModels = _tasksViewModel.TaskDefinitions.Cast<ITaskDefinitionViewModel>();

                Option<IDictionary<long, TaskDefinitionCustomProperty>> customProperties = None;

                // With one definition selected, its custom properties feed the columns, and the
                // overdue filter shows only if that definition requires a due date. With None, no
                // custom properties are used, and the filter shows if any definition requires one.
                // A selected id that is not listed changes neither.
                taskDefinitionId.Match(
                    tdId =>
                    {
                        _taskDefinitionViewModels.Find(tdVM => tdVM.TaskDefinitionId == tdId).IfSome(tdVM =>
                        {
                            UIInvoke(() => SetTDCustomProperties(_taskDefinitionViewModels.Find(a => a.TaskDefinitionId == tdId)));
                            OverdueTasksFilterVisibility = tdVM.Model.RequireDueDate;
                            customProperties = Some(tdVM.CustomProperties);
                        });
                    },
                    () =>
                    {
                        UIInvoke(() => SetTDCustomProperties(None));
                        OverdueTasksFilterVisibility = _taskDefinitionViewModels.Any(tdVM => tdVM.Model.RequireDueDate);
                    }
                );

                // Columns are rebuilt on the UI thread on each load, then sized to the grid. The
                // scroll bar margin and frozen column count are computed from the new set.
                UIInvoke(() =>
                {
                    Columns = CreateDataGridColumns(taskDefinitionId, customProperties, OverdueTasksFilterVisibility,
                        _defaultGridCellStyle, _selectorGridCellStyle);
                    OnPropertyChanged(nameof(Columns));

                    UIInvoke(() => ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth));

                    HorizontalScrollBarMargin = (this as ITasksViewModel).GetGridHorizontalScrollBarLeftMargin();
                    TableViewPage.FrozenColumnCount = (this as ITasksViewModel).CalculateFrozenColumnsCount();
                });
                
                // Paging restarts here. The request below asks for offset 0, so TaskLoadWorker's
                // next request starts at 0 + 100.
                _lastPortionLimit = 100;
                _lastPortionOffset = 0;

                // Statuses of every loaded definition, flattened into one array of DTOs and sent
                // with the request.
                var statuses = _taskDefinitionViewModels
                    .Map(td => td.Statuses.Values)
                    .Bind(a => a)
                    .Map(a => new TaskStatusDTO(a.StatusId, a.Title, a.AnswerId, a.Closed, a.IsDefault))
                    .ToArray();

                // The task to keep selected travels with this request.
                // OnManagedTasksPortionReceived later restores the selection from the context
                // carried by the page it receives.
                var portion = await _tasksManagementService.GetTasksPortion(
                    tasksSearchDTO: _tasksManagementService.GetTaskSearchDTO(
                        _userService.SyncSettings.Match(a => a.ContactId, () => 0),
                        tdIdsTorequest,
                        managementRules, 
                        statuses, 
                        FilterSet, 
                        TasksSortField,
                        TasksSortDirection, 
                        TasksSortFieldCustomPropertyId, 
                        _searchPhrase,
                        100,
                        0
                    ),
                    taskDefinitionId:taskDefinitionId,
                    managementRules: managementRules,
                    statuses: statuses,
                    selectedTaskContext: selectedTaskToKeep,
                    loadAll: false,
                    cancellationToken: CancellationTokenSource?.Token ?? CancellationToken.None
                );
            }
            catch (OperationCanceledException)
            {
                // A cancelled load clears the load flag so the placeholder goes away.
                TasksLoadInProgress = false;
            }
            catch (ApiGWServerException) when (_tasksSortField == TasksSortFields.CustomProperty)
            {
                // A server error while sorting by a custom property ends both the load and
                // select-all states without logging. Other errors are logged below.
                TasksLoadInProgress = false;
                AllTasksSelectionInProgress = false;
            }
            catch (Exception ex)
            {
                TasksLoadInProgress = false;
                Logger.Fatal("An exception occured when trying to load team tasks: " + ex.Message);
            }
            finally
            {
                // Raised on every path because the load flag or the list may have changed. The
                // semaphore is released last so that a new load can start.
                OnPropertyChanged(nameof(ShowNoTasksMessage));
                _taskLoadSemaphore.Release();
            }
        }

        /// <summary>
        /// Reselects the kept task by TaskId. If it is still listed, it is selected again, the
        /// panel's visibility stays as it is, and its history tab reopens if it was open. If it is
        /// gone, the selection is cleared and the panel is closed.
        /// </summary>
        private void UpdateTaskSelection(Option<SelectedTaskContext> selectedTaskToKeep)
        {
            selectedTaskToKeep.IfSome(task =>
            {
                bool showHistory = false;
                (SelectedTask, TaskDetailsViewVisible, showHistory) = Tasks.Find(taskVM => taskVM.TaskId == task.TaskId)
                    .MatchUnsafe(taskVM => (taskVM, TaskDetailsViewVisible, task.HistorySelected), () => (null, false, false));
                if (TaskDetailsViewVisible && showHistory)
                {
                    SelectedTask.DetailsTabSelectionChangedCommand.Execute(TaskDetailsPanels.History);
                }
            });
        }

        /// <summary>
        /// Only a fresh load installs the search predicate and live filtering; follow-up pages rely
        /// on the filter already in place.
        /// </summary>
        private void UpdateFilter(bool refresh)
        {
            GetDefaultView(Tasks).IfSome(view =>
                UIInvoke(() =>
                {
                    if (refresh)
                    {
                        view.Filter = (a) => FilterTask(a as ITaskViewModel);
                        view.IsLiveFiltering = true;
                        view.Refresh();
                    }
                })
            );
        }
        

        /// <summary>
        /// Shows the sort arrow on the column whose binding path matches the sort field. For a
        /// custom property, ".ParsedValue" is removed from the stored path:
        /// "CustomPropertiesViewModels[2].ParsedValue" becomes "CustomPropertiesViewModels[2]", the
        /// path that CreateDataGridColumns gives that column.
        /// </summary>
        private void UpdateSorting() => UIInvoke(() =>
        {
            var sortFieldName = (_tasksSortField == TasksSortFields.CustomProperty
                ? _tasksSortFieldCustomProperty
                : _tasksSortField.ToString()).Replace(".ParsedValue", string.Empty);

            // Every arrow is cleared first, so only the current sort column shows one.
            Columns.Iter(a => a.SortDirection = null);

            Columns.Map(a => a as DataGridBoundColumn)
                .Find(a => (a.Binding as Binding)?.Path?.Path == sortFieldName)
                .IfSome(a => a.SortDirection = TasksSortDirection == TasksSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
        });

        /// <summary>
        /// Builds the columns in a fixed order: selector, summary, type (only with no definition
        /// selected), status, assignee, due date (only when hasDueDate), assign date, then the
        /// selected definition's manager custom properties. Each width comes from saved settings or
        /// from the GetColumnWidth default. The saved column order is applied at the end.
        /// </summary>
        private ObservableCollection<DataGridColumn> CreateDataGridColumns(
            Option<long> selectedTDId,
            Option<IDictionary<long, TaskDefinitionCustomProperty>> customProperties,
            bool hasDueDate,
            Style defaultGridCellStyle,
            Style selectorGridCellStyle
        ) => UIInvokeS(() =>
        {
            var settings = _settingsService.GetSettings();
            var result = new ObservableCollection<DataGridColumn>();

            // BulkActionsFeatureAvailable is always true in this class, so the fixed-width
            // checkbox column is always added.
            if (BulkActionsFeatureAvailable)
            {
                result.Add(new DataGridCheckBoxColumn()
                {
                    Header = this,
                    CellStyle = selectorGridCellStyle,
                    Width = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                    MinWidth = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                    MaxWidth = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                    CanUserSort = false,
                    Visibility = Visibility.Visible
                });
            }

            result.Add(
                new DataGridTextColumnEx()
                {
                    Header = ResourceHandler.GetResource<string>("Tasks.SummaryColumnLabel"),
                    Binding = new Binding("Summary"),
                    Tag = "Summary",
                    CellStyle = defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth("Summary", None).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                        SelectedTaskDefinition.TaskDefinitionId, IsManaged, "Summary",
                        GetColumnWidth("Summary", None)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                }
            );

            selectedTDId.IfNone(() => UIInvokeS(() =>
            {
                result.Add(
                    new DataGridTextColumnEx()
                    {
                        Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Type"),
                        Binding = new Binding("TaskDefinitionName"),
                        Tag = "TaskDefinitionName",
                        CellStyle = defaultGridCellStyle,
                        DefaultWidth = GetColumnWidth("TaskDefinitionName", None).Value,
                        Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                            SelectedTaskDefinition.TaskDefinitionId, IsManaged,
                            "TaskDefinitionName", GetColumnWidth("TaskDefinitionName", None)),
                        MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                    }
                );
            }));

            result.Add(
                new DataGridTextColumnEx()
                {
                    Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Status"),
                    Binding = new Binding("Status"),
                    Tag = "Status",
                    CellStyle = defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth("Status", None).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                        SelectedTaskDefinition.TaskDefinitionId, IsManaged, "Status",
                        GetColumnWidth("Status", None)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                }
            );

            result.Add(
                new DataGridTextColumnEx()
                {
                    Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Assignee"),
                    Binding = new Binding("Assignee"),
                    Tag = "Assignee",
                    CellStyle = defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth("Assignee", None).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                        SelectedTaskDefinition.TaskDefinitionId, IsManaged, "Assignee",
                        GetColumnWidth("Assignee", None)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                });

            if (hasDueDate)
            {
                result.Add(
                    new DataGridTextColumnEx()
                    {
                        Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.DueDate"),
                        Binding = new Binding("DueDate") {Converter = new LongToShortDateConverter()},
                        Tag = "DueDateAsString",
                        CellStyle = defaultGridCellStyle,
                        DefaultWidth = GetColumnWidth("DueDate", None).Value,
                        Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                            SelectedTaskDefinition.TaskDefinitionId, IsManaged, "DueDate",
                            GetColumnWidth("DueDate", None)),
                        MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                    }
                );
            }

            result.Add(
                new DataGridTextColumnEx()
                {
                    Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.AssignDate"),
                    Binding = new Binding("AssignDate") {Converter = new LongToShortDateConverter()},
                    Tag = "AssignDateAsString",
                    CellStyle = defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth("AssignDate", None).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                        SelectedTaskDefinition.TaskDefinitionId, IsManaged, "AssignDate",
                        GetColumnWidth("AssignDate", None)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                }
            );

            // Uses the same filter and Id order as SetTDCustomProperties. Index i here therefore
            // lines up with position i in CustomProperties, which the custom property sort setter
            // relies on.
            selectedTDId.IfSome(tdId =>
            {
                customProperties.IfSome(props =>
                {
                    var managerCustomProperties = props.Values.OrderBy(a => a.Id)
                        .Filter(a => a.Manager && a.QuestionId >= 0).ToArray();
                    for (int i = 0; i < managerCustomProperties.Length; i++)
                    {
                        var customProperty = managerCustomProperties[i];
                        if (!customProperty.Manager)
                            continue;
                        // The binding path doubles as the key for the saved width, and Tag holds
                        // the bare index.
                        var pathPrefix = $"CustomPropertiesViewModels[{i}]";
                        result.Add(
                            new DataGridTextColumnEx()
                            {
                                Header = customProperty.Title,
                                Binding = new Binding(pathPrefix),
                                IsCustomProperty = true,
                                Tag = i.ToString(),
                                TaskDefinitionCustomProperty = customProperty,
                                CellStyle = defaultGridCellStyle,
                                DefaultWidth = GetColumnWidth(pathPrefix, customProperty.ValueType).Value,
                                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(settings,
                                    SelectedTaskDefinition.TaskDefinitionId, IsManaged, pathPrefix,
                                    GetColumnWidth(pathPrefix, customProperty.ValueType)),
                                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                            }
                        );
                    }
                });
            });

            // Saved ordering is applied once all columns exist. It is keyed by the selected
            // definition id and the managed flag.
            return DataGridColumnsService.RestoreColumnOrderingFromSettings(settings,
                SelectedTaskDefinition.TaskDefinitionId, IsManaged,
                SelectedTaskDefinition.IsUptodateVisible, result);
        });
        /// <summary>
        /// Returns a default width as a multiple of the reference string's width. Summary and type
        /// get 2. Status, assignee, unknown columns and non-numeric custom properties get 1.5.
        /// Dates and numeric custom properties get 1. If the reference measures w, Summary gets 2w.
        /// </summary>
        private static DataGridLength GetColumnWidth(string column, Option<ValueType> customPropertyType)
        {
            var width = column switch
            {
                "Summary"            => 2,
                "TaskDefinitionName" => 2,
                "Status"             => 1.5,
                "Assignee"           => 1.5,
                "DueDate"            => 1,
                "ReadUnread"         => 1,
                "Uploaded"           => 1,
                "AssignDate"         => 1,
                _                    => customPropertyType.Match(
                    type => type switch
                    {
                        ValueType.NUMBER => 1,
                        ValueType.NUMBER_NATURAL => 1,
                        ValueType.AMOUNT => 1,
                        ValueType.DATE => 1,
                        ValueType.PERCENT => 1,
                        _ => 1.5
                    },
                    () => 1.5
                )
            };

            return width * _gridColumnMeasureWidth;
        }

        /// <summary>
        /// Clears the listed quick filter flags one by one; the unsupported ones ignore the write.
        /// </summary>
        public void ResetQuickFilters()
        {
            OpenTasksFilterApplied = false;
            NotUploadedTasksFilterApplied = false;
            OverdueTasksFilterApplied = false;
            UnassignedTasksFilterApplied = false;
            UnreadTasksFilterApplied = false;
            RecentTasksFilterApplied = false;
        }

        /// <summary>
        /// Clears FilterSet's quick filters and its custom filters, then turns the open filter back
        /// on unless the caller passes false.
        /// </summary>
        public void ResetTasksFilters(bool openFilterApplied = true)
        {
            FilterSet.ResetQuickFilters();
            FilterSet.Filters = System.Array.Empty<IAbstractTaskFilter>();
            OpenTasksFilterApplied = openFilterApplied;
        }

        /// <summary>
        /// Stretches the columns to fill the viewport unless the user has resized them for this
        /// definition. The first column is left out. When the viewport is wider than the rest, the
        /// middle columns are scaled and truncated, and the last takes the remainder minus 2. For
        /// example, viewport 1000 with 200, 150, 150 gives scale 2, so 400 and 300, and the last
        /// gets 1000 - 2 - 700 = 298.
        /// </summary>
        public void ResizeColumns(IEnumerable<DataGridColumn> columns, double viewportWidth)
        {
            // Max widths are updated even when the widths themselves are kept.
            columns.UpdateColumnsMaxWidth(viewportWidth);

            if (columns.Any())
            {
                var settings = _settingsService.GetSettings();
                var widthIsChangedInSettings = DataGridColumnsService.IsColumnsManuallyResized(settings, SelectedTaskDefinition.TaskDefinitionId, IsManaged);

                if(widthIsChangedInSettings) return;

                var serveralCustomPropertiesTotalWidth = columns.Skip(1).Fold(0.0, (width, column) => width + column.Width.Value);

                if(viewportWidth > serveralCustomPropertiesTotalWidth)
                {
                    var scale = viewportWidth / serveralCustomPropertiesTotalWidth;
                    columns.Skip(1).SkipLast(1).Iter(column => column.Width = Math.Truncate(column.Width.Value * scale));
                    columns.Last().Width = viewportWidth - 2 - columns.Skip(1).SkipLast(1).Sum(a => a.Width.Value);
                }
            }
        }

        public void SelectTaskWithoutOpenTaskDetails(ITaskViewModel task)
        {
            task.IsSelected = true;
            TaskDetailsViewVisible = false;
        }

        public void SetSortingProperties(CollectionView view) { }
        public Task StartLoadTaskDefinitions()
        {
            throw new NotImplementedException("StartLoadTaskDefinitions is not supported in TeamTasksViewModel");
        }

        /// <summary>
        /// Only a custom property sort marks an entry in the card view's sort list, and the entry
        /// is matched by title.
        /// </summary>
        public void UpdateSortingOnViews()
        {
            if (TasksSortField != TasksSortFields.CustomProperty) return;
            CustomPropertiesForCardView?.Iter(a => a.IsChecked = a.CustomProperty.Title == TasksSortFieldCustomPropertyTitle);
            OnPropertyChanged(nameof(CustomPropertiesForCardView));
        }

        /// <summary>
        /// Newest assignment date first. The direction's backing field is written directly, and the
        /// empty custom property string skips that setter's reload branch, so no load starts here.
        /// </summary>
        public void SetDefaultSorting()
        {
            TasksSortField = TasksSortFields.AssignDate;
            _tasksSortDirection = TasksSortDirection.Descending;
            TasksSortFieldCustomProperty = string.Empty;
        }

        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

        /// <summary>
        /// Rebuilds the custom property models from the definition's manager properties with a
        /// non-negative question id. They are ordered by Id and each gets its position as its
        /// index. The card view list holds the same models sorted by title. None empties both
        /// lists.
        /// </summary>
        private void SetTDCustomProperties(Option<ITaskDefinitionViewModel> tdVM)
        {
            tdVM.Match
            (
                c =>
                {
                    var customProperties = c.CustomProperties.Values.Filter(a => a.Manager && a.QuestionId >= 0).OrderBy(a => a.Id).ToArray();
                    CustomProperties = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
                    for (int i = 0; i < customProperties.Length; i++)
                    {
                        CustomProperties.Add(new TaskDefinitionCustomPropertyViewModel(EventBus, UserContext, _settingsService, customProperties[i], this, i, Logger));
                    }
                    CustomPropertiesForCardView = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>(CustomProperties.Filter(a => a.CustomProperty.Manager).OrderBy(a => a.CustomProperty.Title));
                },
                () =>
                {
                    CustomProperties = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
                    CustomPropertiesForCardView = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
                }
            );

            UpdateSortingOnViews();
            OnPropertyChanged(nameof(CustomProperties));
            OnPropertyChanged(nameof(CustomPropertiesForCardView));

            ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth);
        }

        public void ShowRecent()
        {
        }

        public void SetCurrentPage()
        {
            CurrentPage = !IsCardView ? TableViewPage : CardViewPage;
        }

        /// <summary>
        /// Measures the reference string once per process, in bold at size 14.
        /// </summary>
        static TeamTasksViewModel() => _gridColumnMeasureWidth = GetStringWidth("WWWWWWWWWW");
        private static double GetStringWidth(string candidate)
        {
            var formattedText = new FormattedText(candidate, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("SegoeUI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 14, Brushes.Black, new NumberSubstitution(), TextFormattingMode.Display);
            return formattedText.Width;
        }

        /// <summary>
        /// This public filter accepts every task. The collection view's search filtering uses the
        /// private FilterTask overload instead.
        /// </summary>
        public bool FilterTask(IFiltersSet filterSet, ITaskViewModel task, bool ommitTDFilter = false)
        {
            return true;
        }

        public bool IsEmptySearchResult
        {
            get => _isEmptySearchResult;
            set
            {
                _isEmptySearchResult = value;
                OnPropertyChanged();
            }
        }

        public string EmptySearchResultLabel
        {
            get => string.Format(GetResource("ContextSearch.EmptySearchResultLabel"), SelectedTaskDefinition?.Title);
        }

        /// <summary>
        /// Search turns off column reordering and reloads from the first page with the phrase. The
        /// phrase goes into the query and is also applied by the view filter. The load is not
        /// awaited.
        /// </summary>
        void ISearchable.Apply(string text)
        {
            CanUserReorderGridColumns = false;
            _searchPhrase = text;
                LoadContentAsync(SelectedTaskDefinition.Model.TaskDefinitionId == -1 ? Option<long>.None : Some(SelectedTaskDefinition.Model.TaskDefinitionId), Option<SelectedTaskContext>.None);
        }

        /// <summary>
        /// Clearing turns reordering back on and reloads. Once that load ends, each task's search
        /// phrase is cleared and its searchable property data is rebuilt.
        /// </summary>
        void ISearchable.Clear()
        {
            CanUserReorderGridColumns = true;
            _searchPhrase = null;
            IsEmptySearchResult = false;
            LoadContentAsync(SelectedTaskDefinition.Model.TaskDefinitionId == -1 ? Option<long>.None : Some(SelectedTaskDefinition.Model.TaskDefinitionId), Option<SelectedTaskContext>.None).ContinueWith(
                async loadTask =>
                {
                    await loadTask;
                    
                    // Iterates a copy, so changes to Tasks during the loop cannot invalidate the
                    // enumeration.
                    Tasks.ToArray().Iter(a =>
                    {
                        a.SearchPhrase = null;
                        a.InitSearchablePropertiesDictionary();
                    });
                });
        }

        bool ISearchable.SearchAvailableDuringSync => true;
        
        /// <summary>
        /// Serves as the collection view predicate. It also records on the task which properties
        /// matched, in both general and custom properties.
        /// </summary>
        private bool FilterTask(ITaskViewModel task)
        {
            if (string.IsNullOrEmpty(_searchPhrase)) return true;

            task.SearchPhrase = _searchPhrase;
            task.IsGeneralPropertyFound = task.Search(_searchPhrase, task.FoundProperties);
            var isCustomPropertyMatching = MyTasksViewModel.SearchInCustomProperties(_searchPhrase, task);

            return task.IsGeneralPropertyFound || isCustomPropertyMatching;
        }

        public bool CreateByMeTasksFilterApplied { get => false; set { } }

        public bool RecentTasksFilterApplied { get => false; set { } }

        public bool CreateByMeTasksFilterVisibility => false;

        public bool RecentTasksFilterVisibility => false;

        public bool UploadActionIsInToolbarOverflow { get => _uploadActionIsInToolbarOverflow; set { _uploadActionIsInToolbarOverflow = value; OnPropertyChanged(); } }
        public bool ChangeDueDateActionIsInToolbarOverflow { get => _changeDueDateActionIsInToolbarOverflow; set { _changeDueDateActionIsInToolbarOverflow = value; OnPropertyChanged(); } }
        public bool ChangeStatusActionIsInToolbarOverflow { get => _changeStatusActionIsInToolbarOverflow; set { _changeStatusActionIsInToolbarOverflow = value; OnPropertyChanged(); } }
        public bool UnassignActionIsInToolbarOverflow { get => _unassignActionIsInToolbarOverflow; set { _unassignActionIsInToolbarOverflow = value; OnPropertyChanged(); } }
        public bool AllTasksSelectionInProgress { get => _allTasksSelectionInProgress; set { _allTasksSelectionInProgress = value; OnPropertyChanged(); } }
        public bool BulkActionsFeatureAvailable => true;

        public bool SelectAllCommandAvailable => Tasks.Count > 0;
        /// <summary>
        /// The feature flag decides which of the two details panels shows while
        /// TaskDetailsViewVisible is true.
        /// </summary>
        public bool OldTaskDetailsViewVisible => TaskDetailsViewVisible && !_featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398);
        public bool NewTaskDetailsViewVisible => TaskDetailsViewVisible && _featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398);

        public bool IsTaskQuickFiltersEnabled => TasksExtensions.IsTaskQuickFiltersEnabled(this, _interopService, _syncService);

        /// <summary>
        /// Sets the field and the direction without going through the direction setter. A custom
        /// property goes through its own setter, which reloads when the value changes; otherwise
        /// the direction command reloads.
        /// </summary>
        public void SetSortingFieldAndDirection(TasksSortFields sortField, TasksSortDirection direction,
            Option<string> customProperty)
        {
            TasksSortField = sortField;
            _tasksSortDirection = direction;
            OnPropertyChanged(nameof(TasksSortDirection));
            customProperty.Match(
                property => TasksSortFieldCustomProperty = property,
                () => ChangeSortDirectionCommand.Execute(direction)
            );
        }

        /// <summary>
        /// Writes the field directly, skipping the setter's sort reset, filter reset, bulk clear
        /// and resize. It then asks the root model to refresh and loads only when
        /// startLoadingImmediatly is true.
        /// </summary>
        public Task SetSelectedTaskDefinition(ITaskDefinitionViewModel taskDefinitionViewModel,
            bool startLoadingImmediatly)
        {
            _selectedTaskDefinition = taskDefinitionViewModel;
            OnPropertyChanged(nameof(SelectedTaskDefinition));
            EventBus.Publish(new RootVMInvalidationRequested());

            return startLoadingImmediatly
                ? LoadContentAsync(GetSelectedTDId(), Option<SelectedTaskContext>.None)
                : Task.CompletedTask;
        }

        public void BindTaskViewModelEvents(ITaskViewModel newTaskVm)
        {
        }
    }
}
