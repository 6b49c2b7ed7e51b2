/*
 * Keeps the set of task view models the user has selected for a bulk operation, works out which
 * bulk commands that selection allows, and hands the chosen action to an IBulkActionsProcessor.
 * Tasks enter through SelectTask and leave through UnselectTask. After each change the per-command
 * availability flags are recomputed and the selection-started or selection-cleared events are
 * published. Running a command passes a copy of the selection to the processor, clears the
 * selection and records an analytics event. Commands that need a value first await a preparation
 * step that returns an Option, and they do nothing when it yields None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class BulkActionsViewModel : ViewModelBase, IBulkActionsViewModel
    {
        /// <summary>
        /// Runs every bulk action. It also decides which tasks may be selected at all and reports
        /// whether actions are still running.
        /// </summary>
        private readonly IBulkActionsProcessor _processor;
        private bool _assignToMeCommandAvailable;
        private bool _changeDueDateCommandAvailable;
        private bool _changeStatusCommandAvailable;
        private bool _pinCommandAvailable;
        private bool _reassignCommandAvailable;
        private bool _unassignCommandAvailable;
        private bool _unPinCommandAvailable;
        private bool _uploadCommandAvailable;
        /// <summary>
        /// Backing field for SelectionInProgress; its setter compares against this old value to
        /// publish events only on transitions.
        /// </summary>
        private bool _selectionInProgress;
        private readonly BulkAction _assignToMeAction;
        private readonly ParameteredBulkAction<DateTime> _changeDueDateAction;
        private readonly BulkActionPreparation<DateTime> _changeDueDatePreparationAction;
        private readonly ParameteredBulkAction<MyTaskStatus> _changeStatusAction;
        private readonly BulkActionPreparation<MyTaskStatus> _changeStatusPreparationAction;
        private readonly BulkAction _pinAction;
        private readonly ParameteredBulkAction<long> _reassignAction;
        private readonly BulkActionPreparation<long> _reassignPreparationAction;
        private readonly BulkAction _unassignAction;
        private readonly BulkAction _unPinAction;
        private readonly BulkAction _uploadAction;
        /// <summary>
        /// Passed on to the processor with every started action, so it is invoked by the processor
        /// rather than by this class.
        /// </summary>
        private readonly Action _onActionCompleted;
        /// <summary>
        /// Selects the analytics source reported by GetBulkActionsSource: Team_tasks when true,
        /// My_tasks when false.
        /// </summary>
        private readonly bool _isManaged;
        private readonly IAnalyticsService _analyticsService;
        public BulkActionsViewModel(
            IEventBus eventBus,
            bool isManaged,
            IUserContext userContext,
            IAnalyticsService analyticsService,
            ILogger logger,
            IBulkActionsProcessor bulkActionsProcessor,
            BulkAction assignToMeAction,
            ParameteredBulkAction<DateTime> changeDueDateAction,
            BulkActionPreparation<DateTime> changeDueDatePreparationAction,
            ParameteredBulkAction<MyTaskStatus> changeStatusAction,
            BulkActionPreparation<MyTaskStatus> changeStatusPreparationAction,
            BulkAction pinAction,
            ParameteredBulkAction<long> reassignAction,
            BulkActionPreparation<long> reassignPreparationAction,
            BulkAction unassignAction,
            BulkAction unPinAction,
            BulkAction uploadAction,
            Action onActionCompleted
        ) : base(eventBus, userContext, logger)
        {
            _isManaged = isManaged;
            _analyticsService = analyticsService;
            _processor = bulkActionsProcessor;
            _assignToMeAction = assignToMeAction;
            _changeDueDateAction = changeDueDateAction;
            _changeDueDatePreparationAction = changeDueDatePreparationAction;
            _changeStatusAction = changeStatusAction;
            _changeStatusPreparationAction = changeStatusPreparationAction;
            _pinAction = pinAction;
            _reassignAction = reassignAction;
            _reassignPreparationAction = reassignPreparationAction;
            _unassignAction = unassignAction;
            _unPinAction = unPinAction;
            _uploadAction = uploadAction;
            _onActionCompleted = onActionCompleted;
            // Each command is built with this view model wrapped in Some as its context and its
            // own UICommands entry. This one only clears the selection and starts no processing.
            ClearSelectionCommand = new ActionCommand<IBulkActionsViewModel>(
                ClearCurrentSelection,
                Some((IBulkActionsViewModel)this) , UICommands.ClearSelection
            );
            AssignToMeCommand = new ActionCommand<IBulkActionsViewModel>( 
                () =>
                {
                    // Parameterless actions start at once. The localized in-progress text is built
                    // by inserting the action name into the shared BulkTasksActionInProgress
                    // format string.
                    StartBulkAction(
                        _assignToMeAction,
                        string.Format(
                            AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionAssignToMe")),
                        AbstractViewModel.GetResource("Toast.BulkTasksActionAssignee"),
                        NotificationTypes.BulkAssignToMeInProgress
                        );
                    // Tracked after StartBulkAction returns, by which time the selection has
                    // already been cleared.
                    _analyticsService.TrackBulkActionExecuted(
                        GetBulkActionsSource(),
                        BulkActionType.Assign_To_Me
                        );
                }, 
                Some((IBulkActionsViewModel)this) , UICommands.BulkAssignToMe
            );
            ChangeDueDateCommand = new ActionCommand<IBulkActionsViewModel>( 
                async void () =>
                {
                    // The preparation step receives the live selection list and yields an Option;
                    // the awaited value decides whether anything runs.
                    var newDueDate = await _changeDueDatePreparationAction.Invoke(_selectedTasks);
                    // When the preparation yields None, no action starts, no analytics is recorded
                    // and the selection stays as it was.
                    newDueDate.IfSome(newDueDate =>
                    {
                        StartBulkAction(
                            _changeDueDateAction,
                            newDueDate,
                            string.Format(
                                AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                                AbstractViewModel.GetResource("Toast.BulkTasksActionChangeDueDate")),
                            AbstractViewModel.GetResource("Tasks.SortControl.DueDateLabel"),
                            NotificationTypes.BulkChangeDueDateInProgress
                            );
                        _analyticsService.TrackBulkActionExecuted(
                            GetBulkActionsSource(),
                            BulkActionType.Due_Date
                            );
                    });
                }, 
                Some((IBulkActionsViewModel)this) , UICommands.BulkChangeDueDate
            );
            ChangeStatusCommand = new ActionCommand<IBulkActionsViewModel>( 
                async void () =>
                {
                    // Same pattern as the due-date command: await a chosen status, then start the
                    // parameterized action only if one was produced.
                    var newStatus = await _changeStatusPreparationAction.Invoke(_selectedTasks);
                    newStatus.IfSome(newStatus =>
                    {
                        StartBulkAction(
                            _changeStatusAction,
                            newStatus,
                            string.Format(
                                AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                                AbstractViewModel.GetResource("Toast.BulkTasksActionChangeStatus")),
                            AbstractViewModel.GetResource("Tasks.SortControl.StatusLabel"),
                            NotificationTypes.BulkChangeStatusInProgress
                            );
                        _analyticsService.TrackBulkActionExecuted(
                            GetBulkActionsSource(),
                            BulkActionType.Status
                            );
                    });
                }, 
                Some((IBulkActionsViewModel)this) , UICommands.BulkChangeStatus
            );
            PinCommand = new ActionCommand<IBulkActionsViewModel>(
                () =>
                {
                    StartBulkAction(
                         _pinAction,
                         string.Format(
                            AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionPin")),
                         AbstractViewModel.GetResource("Toast.BulkTasksActionPinState"),
                         NotificationTypes.BulkPinInProgress
                         );
                    _analyticsService.TrackBulkActionExecuted(
                        GetBulkActionsSource(),
                        BulkActionType.Pin
                        );
                },
                Some((IBulkActionsViewModel)this) , UICommands.BulkPin
            );
            ReassignCommand = new ActionCommand<IBulkActionsViewModel>( 
                async void () =>
                {
                    // The preparation step yields an assignee id as a long; the lambda parameter
                    // shadows the outer Option of the same name.
                    var newAssigneeId = await _reassignPreparationAction.Invoke(_selectedTasks);
                    newAssigneeId.IfSome(newAssigneeId =>
                    {
                        StartBulkAction(
                            _reassignAction,
                            newAssigneeId,
                            string.Format(
                                AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                                AbstractViewModel.GetResource("Toast.BulkTasksActionReassign")),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionAssignee"),
                            NotificationTypes.BulkReassignInProgress
                            );
                        _analyticsService.TrackBulkActionExecuted(
                            GetBulkActionsSource(),
                            BulkActionType.Reassign
                            );
                    });
                }, 
                Some((IBulkActionsViewModel)this) , UICommands.BulkReassign
            );
            UnassignCommand = new ActionCommand<IBulkActionsViewModel>(
                () =>
                {
                    StartBulkAction(
                        _unassignAction,
                        string.Format(
                            AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionUnassign")),
                        AbstractViewModel.GetResource("Toast.BulkTasksActionAssignee"),
                        NotificationTypes.BulkUnassignInProgress
                        );
                    _analyticsService.TrackBulkActionExecuted(
                        GetBulkActionsSource(),
                        BulkActionType.Unassign
                        );
                },
                Some((IBulkActionsViewModel)this) , UICommands.BulkUnassing
            );
            UnPinCommand = new ActionCommand<IBulkActionsViewModel>(
                () =>
                {
                    StartBulkAction(
                         _unPinAction,
                         string.Format(
                            AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionUnPin")),
                         AbstractViewModel.GetResource("Toast.BulkTasksActionPinState"),
                         NotificationTypes.BulkUnPinInProgress
                         );
                    _analyticsService.TrackBulkActionExecuted(
                        GetBulkActionsSource(),
                        BulkActionType.Pin
                        );
                },
                Some((IBulkActionsViewModel)this) , UICommands.BulkUnPin
            );
            UploadCommand = new ActionCommand<IBulkActionsViewModel>(
                () =>
                {
                    StartBulkAction(
                        _uploadAction,
                        string.Format(
                            AbstractViewModel.GetResource("Toast.BulkTasksActionInProgress"),
                            AbstractViewModel.GetResource("Toast.BulkTasksActionUpload")),
                        AbstractViewModel.GetResource("Toast.BulkTasksActionPinState"),
                        NotificationTypes.BulkUploadInProgress
                        );
                    _analyticsService.TrackBulkActionExecuted(
                        GetBulkActionsSource(),
                        BulkActionType.Upload
                        );
                },
                Some((IBulkActionsViewModel)this) , UICommands.BulkUpload
            );
            // Any sync state change runs the clear-selection command, dropping the whole
            // selection. A change in the notification area only invalidates the view, because
            // PanelMessage depends on HasVisibleNotifications.
            EventBus
                .Subscribe((SyncStateChanged @event) => ClearSelectionCommand.Execute(this) , SubscriptionLifetime.Scoped, UserContext)
                .Subscribe((NotificationAreaStateChanged @event) => InvalidateAll() , SubscriptionLifetime.Scoped, UserContext);
        }
        /// <summary>
        /// Ordered list of selected tasks, with no duplicates because SelectTask checks Contains.
        /// Field initializers run before the constructor body, so the list exists before any
        /// command can run.
        /// </summary>
        private readonly List<ITaskViewModel> _selectedTasks = [];
        private void ClearCurrentSelection()
        {
            // Iterates a copy, so the loop stays valid even if the IsSelected setter changes
            // _selectedTasks.
            _selectedTasks.ToArray().Iter(task => task.IsSelected = false );
            _selectedTasks.Clear();
            // Recomputed from the now empty list, so the flags reflect what
            // GetAvailableCommonTaskActions returns for zero tasks.
            UpdateActionsAvailability();
            // Runs last. If a selection was active, this publishes TasksSelectionCleared after the
            // list and flags are already reset.
            SelectionInProgress = false;
        }
        /// <summary>
        /// Uses the parent logger unchanged instead of deriving a separate one.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;
        public bool AssignToMeCommandAvailable
        {
            get => _assignToMeCommandAvailable;
            // Raises PropertyChanged on every assignment, even when the value is unchanged; the
            // other availability setters behave the same way.
            set { _assignToMeCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool ChangeDueDateCommandAvailable
        {
            get => _changeDueDateCommandAvailable;
            set { _changeDueDateCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool ChangeStatusCommandAvailable
        {
            get => _changeStatusCommandAvailable;
            set { _changeStatusCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool PinCommandAvailable
        {
            get => _pinCommandAvailable;
            set { _pinCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool ReassignCommandAvailable
        {
            get => _reassignCommandAvailable;
            set { _reassignCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool UnassignCommandAvailable
        {
            get => _unassignCommandAvailable;
            set { _unassignCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool UnPinCommandAvailable
        {
            get => _unPinCommandAvailable;
            set { _unPinCommandAvailable = value; OnPropertyChanged(); }
        }
        public bool UploadCommandAvailable
        {
            get => _uploadCommandAvailable;
            set { _uploadCommandAvailable = value; OnPropertyChanged(); }
        }

        public ICommand ClearSelectionCommand { get; }
        public ICommand AssignToMeCommand { get; }
        public ICommand ChangeDueDateCommand { get; }
        public ICommand ChangeStatusCommand { get; }
        public ICommand PinCommand { get; }
        public ICommand ReassignCommand { get; }
        public ICommand UnassignCommand { get; }
        public ICommand UnPinCommand { get; }
        public ICommand UploadCommand { get; }

        /// <summary>
        /// Not raised automatically; SelectTask and UnselectTask raise PropertyChanged for Count
        /// explicitly.
        /// </summary>
        public int Count => _selectedTasks.Count;

        /// <summary>
        /// Always starts with the default message and ends with a colon. The different-definitions
        /// note is inserted only when several task definitions are selected, no notifications are
        /// visible and the navigation pane is collapsed. For example, with default text "D" and
        /// note "N" the result is "D N:" or "D:".
        /// </summary>
        public string PanelMessage => AbstractViewModel.GetResource("Tasks.BulkActions.PanelDefaultMessage") +
            (
                DifferentTDsSelected && !HasVisibleNotifications && !NavpaneExpanded
                    ? " " + AbstractViewModel.GetResource("Tasks.BulkActions.PanelDifferentTDsSelected")
                    : string.Empty
            ) + ":";
        /// <summary>
        /// True only when IsAnyActionAvaiable finds none of its listed flags set.
        /// </summary>
        public bool NoActionsAvailable => !IsAnyActionAvaiable();
        /// <summary>
        /// Counts distinct TaskDefinitionId values in a snapshot of the selection. For example, ids
        /// 5, 5 and 7 form two groups, which gives true. An empty or single-definition selection
        /// gives false.
        /// </summary>
        public bool DifferentTDsSelected =>
            _selectedTasks
                .ToArray()
                .GroupBy(task => task.TaskDefinitionId)
                .Count() > 1;

        public bool SelectionInProgress
        {
            get => _selectionInProgress;
            // Only this class sets it, and it is always set from whether the selection is
            // non-empty or to false on clear.
            private set
            {
                // The events fire only on a transition. A true-to-false change publishes
                // TasksSelectionCleared, a false-to-true change publishes TasksSelectionStarted
                // and records that the panel opened. Setting the same value again publishes
                // nothing but still raises PropertyChanged.
                if (!value && _selectionInProgress)
                {
                    EventBus.Publish(new TasksSelectionCleared());
                }
                else if (value && !_selectionInProgress)
                {
                    EventBus.Publish(new TasksSelectionStarted());
                    _analyticsService.TrackBulkActionsPanelOpened(GetBulkActionsSource());    
                }
                _selectionInProgress = value;
                OnPropertyChanged();
            }
        } 
        /// <summary>
        /// Read straight from the processor each time; this class stores no copy of it.
        /// </summary>
        public bool ActionsInProgress => _processor.ActionsInProgress;

        private BulkActionSource GetBulkActionsSource() => _isManaged ? BulkActionSource.Team_tasks : BulkActionSource.My_tasks;

        /// <summary>
        /// Ors seven availability flags, so it becomes true as soon as any one of them is set.
        /// </summary>
        public bool IsAnyActionAvaiable() =>
            AssignToMeCommandAvailable ||
            ChangeDueDateCommandAvailable ||
            ChangeStatusCommandAvailable ||
            PinCommandAvailable ||
            ReassignCommandAvailable ||
            UnassignCommandAvailable ||
            UnPinCommandAvailable;

        /// <summary>
        /// The processor receives an array copy, so the ClearCurrentSelection call right after does
        /// not empty the tasks it was given. The order is start, then clear, then invalidate.
        /// </summary>
        private void StartBulkAction(BulkAction action, string message, string cancellationMessage, NotificationTypes notificationType)
        {
            _processor.StartBulkAction(
                _selectedTasks.ToArray(),
                action,
                message,
                cancellationMessage,
                notificationType,
                _onActionCompleted);
            ClearCurrentSelection();
            InvalidateAll();
        }

        /// <summary>
        /// Adapts a parameterized action to the processor's two-argument shape. The closure binds
        /// the parameter once, so every task is called with the same value, for example the same
        /// due date.
        /// </summary>
        private void StartBulkAction<T>(
            ParameteredBulkAction<T> action,
            T parameter,
            string message,
            string cancellationMessage,
            NotificationTypes notificationType)
        {
            _processor.StartBulkAction(
                _selectedTasks.ToArray(),
                (task, cancellationToken) => action(task, parameter, cancellationToken),
                message,
                cancellationMessage,
                notificationType,
                _onActionCompleted);
            ClearCurrentSelection();
            InvalidateAll();
        }
        private void UpdateActionsAvailability()
        {
            // Deconstructs eight flags, in this exact order, from the shared extension. Swapping
            // positions here would silently assign availability to the wrong command.
            var (assignToMeCommandAvailable,
                changeDueDateCommandAvailable,
                changeStatusCommandAvailable,
                pinCommandAvailable,
                reassignCommandAvailable,
                unassignCommandAvailable,
                unPinCommandAvailable,
                uploadCommandAvailable) =
                _selectedTasks.GetAvailableCommonTaskActions(_selectedTasks.Count, DifferentTDsSelected);
            // Each assignment raises its own PropertyChanged through the property setter;
            // InvalidateAll follows once all eight are set.
            AssignToMeCommandAvailable = assignToMeCommandAvailable;
            ChangeDueDateCommandAvailable = changeDueDateCommandAvailable;
            ChangeStatusCommandAvailable = changeStatusCommandAvailable;
            PinCommandAvailable = pinCommandAvailable;
            ReassignCommandAvailable = reassignCommandAvailable;
            UnassignCommandAvailable = unassignCommandAvailable;
            UnPinCommandAvailable = unPinCommandAvailable;
            UploadCommandAvailable = uploadCommandAvailable;
            InvalidateAll();
        }

        /// <summary>
        /// Adds the task only if it is not already selected and the processor accepts it. A
        /// duplicate or rejected task leaves the list unchanged, but the selection state, Count and
        /// availability are still refreshed. Always returns false.
        /// </summary>
        public bool SelectTask(ITaskViewModel task)
        {
            if (!_selectedTasks.Contains(task) && _processor.TaskAvailableForProcessing(task))
            {
                _selectedTasks.Add(task);
            }
            // Derived from the list instead of being set to true, so rejecting the first task
            // keeps the selection inactive.
            SelectionInProgress = _selectedTasks.Count > 0;
            OnPropertyChanged(nameof(Count));
            UpdateActionsAvailability();
            return default;
        }

        /// <summary>
        /// Removing a task that is not in the list is a no-op, yet the state and flags are still
        /// refreshed. Always returns false.
        /// </summary>
        public bool UnselectTask(ITaskViewModel task)
        {
            _selectedTasks.Remove(task);
            // Going from one selected task to none publishes TasksSelectionCleared through the
            // setter.
            SelectionInProgress = _selectedTasks.Count > 0;
            OnPropertyChanged(nameof(Count));
            UpdateActionsAvailability();
            return default;
        }

        /// <summary>
        /// The same processor check that SelectTask applies before adding a task.
        /// </summary>
        public bool IsTaskAvailableForSelection(ITaskViewModel task) => _processor.TaskAvailableForProcessing(task);
    }
}
