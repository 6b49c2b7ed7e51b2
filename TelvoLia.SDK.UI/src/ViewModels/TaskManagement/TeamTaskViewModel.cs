/*
 * Wraps one managed team task (the TaskDTO held as Model) for the card and table task views,
 * exposing display text, visibility and enablement flags, and commands. Commands close any open
 * menus, optionally ask the user through the domain dialog service, then call
 * ITaskManagementService. Selection, the details view and filtering belong to the parent tasks
 * view model. Members for personal-task features (pinning, uploading, status change, fill-out)
 * return fixed values or do nothing. History loads when the History panel is chosen, and search
 * results are kept in FoundProperties and the found-property fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.Common;
using MahApps.Metro.IconPacks;
using Serilog;
using TelvoLia.Common.Attributes;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement
{
    public partial class TeamTaskViewModel : GenericViewModel<TaskDTO>, ITeamTaskViewModel
    {
        private readonly IUserService _userService;
        private readonly IInteropService _interopService;
        private readonly ITaskManagementService _taskManagementService;
        private readonly IMainNavigationService _navigationService;
        private readonly IFeatureService _featureService;
        private readonly TaskHistoryItemFactory _taskHistoryItemFactory;
        /// <summary>
        /// _history holds every loaded history entry. _displayedHistory holds either the same
        /// sequence or only its first entry.
        /// </summary>
        private IEnumerable<ITaskHistoryItemViewModel> _history, _displayedHistory;
        private bool _isSelected, _historySelected, _taskHistoryLoadInProgress, _commandInProgress;

        /// <summary>
        /// The task argument becomes Model through the base constructor, and tasksViewModel is the
        /// parent that owns selection and the details view. Every command passes this instance as
        /// its owner together with a UICommands identifier.
        /// </summary>
        public TeamTaskViewModel(
            IEventBus eventBus,
            IUserContext userContext,
            IUserService userService,
            IInteropService interopService,
            ITaskManagementService taskManagementService,
            IMainNavigationService navigationService,
            IFeatureService featureService,
            IDomainDialogService domainDialogService,
            TaskHistoryItemFactory taskHistoryItemFactory,
            ReassignTeamTaskVMFactory reassignTeamTaskVMFactory,
            ITeamTasksViewModel tasksViewModel,
            TaskDTO task,
            ITaskDefinitionViewModel taskDefinitionViewModel,
            ILogger logger) : base(eventBus, userContext, logger, task)
        {
            _userService = userService;
            _interopService = interopService;
            _taskManagementService = taskManagementService;
            _navigationService = navigationService;
            _featureService = featureService;
            _taskHistoryItemFactory = taskHistoryItemFactory;
            TasksViewModel = tasksViewModel;
            TaskDefinition = taskDefinitionViewModel;
            // One entry per manager property, in the order of the table's custom property columns.
            CustomPropertiesViewModels = [.. taskDefinitionViewModel.CustomProperties.Values.OrderBy(a => a.Id).Filter(a => a.Manager && a.QuestionId >= 0)
                .Map(property => new CustomPropertyViewModel
                {
                    Label = property.Title,
                    Definition = property,
                    Value = task.CustomValues?.FirstOrDefault(value => value.Id == property.PropertyId)?.Value
                })];
            // A property's Value is null when the task has no CustomValues or none matches its
            // PropertyId. The filtered array starts as this same array.
            CustomPropertiesViewModelsFiltered = CustomPropertiesViewModels;
            // Only properties that have a value appear in the details view. For example, three
            // manager properties with one unset give two entries.
            CustomPropertiesViewModelsDetailsView = [.. CustomPropertiesViewModels.Filter(a => !string.IsNullOrEmpty(a.Value))];

            // Toggling goes through the IsSelected setter, which also updates the bulk selection.
            SelectTaskCommand = new RelayCommand<ITaskViewModel>(_ => { IsSelected = !IsSelected; HideContextMenu(); }, this, UICommands.TaskSelect);
            OpenTaskDetailsCommand = new RelayCommand<ITaskViewModel>(_ =>
            {
                // SelectedTask is set before the details view is made visible, so the view already
                // refers to this task when it shows.
                TasksViewModel.SelectedTask = this;
                TasksViewModel.TaskDetailsViewVisible = true;
            }, this, UICommands.TasksOpenTaskDetailsView);
            // The lambda calls GetMainAction on every execution, so the chosen action follows the
            // selection state at click time. The alternate action shares this same command
            // instance.
            MainActionCommand = new ActionCommand<ITaskViewModel>(() => GetMainAction()(), this, UICommands.TaskViewForm);
            AltMainActionCommand = MainActionCommand;
            MassSelectionActionCommand = new ActionCommand<ITaskViewModel>(() => TasksViewModel.PerformMassSelection(this), this, UICommands.TaskSelect);
            ViewFormCommand = new RelayCommand<ITaskViewModel>(async _ => { HideContextMenu(); await ViewTaskResponse(this); }, this, UICommands.TaskViewForm);
            // The action is chosen from the current state by GetChangeAssigneeAction, then run at
            // once.
            ChangeAssigneeCommand = new RelayCommand<ITaskViewModel>(_ => this.GetChangeAssigneeAction()(), this, UICommands.TaskReassign);
            AssignToMeCommand = new RelayCommand<ITaskViewModel>(async _ =>
            {
                // Menus are closed before the server call, so they are not left open while the
                // request runs.
                CloseActionMenu();
                await _taskManagementService.AssignTaskToMe(Model, false, CancellationToken);
            }, this, UICommands.TaskAssignToMe);
            UnassignCommand = new RelayCommand<ITaskViewModel>(_ =>
            {
                CloseActionMenu();
                // The unassign request is sent only when the dialog returns the positive button.
                // Any other button leaves the task as it is.
                MyTaskViewModel.GetUnassingDialog(EventBus, Summary, async buttonKind =>
                {
                    if (buttonKind is CustomDialogButtonKind.POSITIVE)
                        await _taskManagementService.UnassignTask(Model, false, CancellationToken);
                }).ShowDialogEx();
            }, this, UICommands.TaskUnassign);
            ReassignCommand = new RelayCommand<ITaskViewModel>(async _ =>
            {
                CloseActionMenu();
                // The dialog is built for the current assignee and task. IfSomeAsync sends the
                // reassignment only when the dialog yields an assignee id, so a cancelled dialog
                // makes no request.
                await domainDialogService.ShowReassignDialog(reassignTeamTaskVMFactory(TaskDefinition, AssigneeId, TaskId))
                    .IfSomeAsync(assigneeId => _taskManagementService.ReassignTask(Model, assigneeId, false, CancellationToken));
            }, this, UICommands.TaskReassign);
            ChangeDueDateCommand = new RelayCommand<ITaskViewModel>(async _ =>
            {
                CloseActionMenu();
                // The chosen date goes to ChangeTaskDueDate, and its boolean result is not used
                // here.
                await domainDialogService.ShowChangeDueDateDialog().IfSomeAsync(ChangeTaskDueDate);
            }, this, UICommands.TaskChangeDue);
            DetailsTabSelectionChangedCommand = new ParameteredRelayCommand<ITaskViewModel, TaskDetailsPanels>(async panel =>
            {
                // History is fetched again every time the History panel is chosen, not only the
                // first time.
                HistorySelected = panel == TaskDetailsPanels.History;
                if (HistorySelected) await LoadTaskHistory();
            }, this, UICommands.TasksDetailsViewSelectedTabChanged);
            // Switches between the first history entry and the whole history. The first press
            // loads the history, as choosing the History panel does.
            ToggleTaskHistoryList = new ActionCommand<ITaskViewModel>(() =>
            {
                // Each press of the toggle does one of three things. If History is null, the
                // history is loaded. If every entry is already shown, the list collapses to the
                // first entry. Otherwise the full list is shown. With five entries and one shown,
                // a press shows all five, and the next press (5 == 5) shows one again. With no
                // entries, both counts are 0, so a press keeps the empty list.
                if (History is null) DetailsTabSelectionChangedCommand.Execute(TaskDetailsPanels.History);
                else if (DisplayedHistory?.Count() == History.Count()) SetFirstTaskHistoryItem();
                else DisplayedHistory = History;
            }, this, UICommands.Unknown);
        }

        public ITaskDefinitionViewModel TaskDefinition { get; }
        public ITasksViewModel TasksViewModel { get; }
        public ICustomPropertyViewModel[] CustomPropertiesViewModels { get; }
        public ICustomPropertyViewModel[] CustomPropertiesViewModelsFiltered { get; }
        public ICustomPropertyViewModel[] CustomPropertiesViewModelsDetailsView { get; }
        public IDictionary<string, string> FoundProperties { get; } = new Dictionary<string, string>();
        public ICustomPropertyViewModel FirstFoundCustomProperty { get; set; }
        public ICustomPropertyViewModel FirstFoundHiddenCustomProperty { get; set; }
        public List<ICustomPropertyViewModel> FoundCustomProperties { get; } = [];
        public string SearchPhrase { get; set; }
        public bool IsGeneralPropertyFound { get; set; }
        public Option<Action<ITaskViewModel>> PostStatusChangeRequestedAction { get; set; }
        public CancellationTokenSource UploadCTS { get; set; }

        public ICommand SelectTaskCommand { get; }
        public ICommand OpenTaskDetailsCommand { get; }
        public ICommand MainActionCommand { get; }
        public ICommand AltMainActionCommand { get; }
        public ICommand MassSelectionActionCommand { get; }
        public ICommand ViewFormCommand { get; }
        public ICommand ChangeAssigneeCommand { get; }
        public ICommand AssignToMeCommand { get; }
        public ICommand UnassignCommand { get; }
        public ICommand ReassignCommand { get; }
        public ICommand ChangeDueDateCommand { get; }
        public ICommand DetailsTabSelectionChangedCommand { get; }
        public ICommand ToggleTaskHistoryList { get; }
        // Team tasks are not pinned, uploaded, filled out or given a status here.
        public ICommand PinUnpinTaskCommand { get; }
        public ICommand ChangeTaskStatusCommand { get; }
        public ICommand UploadTaskCommand { get; }
        public ICommand CancelUploadTaskCommand { get; }
        public ICommand FilloutFormCommand { get; }

        /// <summary>
        /// The cases are tried in order. A task that cannot be selected gets a no-op first. With a
        /// form and no bulk selection running, the form opens, and CommandInProgress is true around
        /// that Execute call. While a bulk selection runs, a click toggles selection, even when a
        /// form exists. Otherwise nothing happens.
        /// </summary>
        private Action GetMainAction() => this switch
        {
            _ when !IsAvailableForSelection => () => { },
            _ when ViewFormButtonVisible && !TasksViewModel.BulkActionsViewModel.SelectionInProgress => () =>
            {
                CommandInProgress = true;
                ViewFormCommand.Execute(this);
                CommandInProgress = false;
            },
            _ when TasksViewModel.BulkActionsViewModel.SelectionInProgress => () => SelectTaskCommand.Execute(this),
            _ => () => { },
        };
        /// <summary>
        /// Runs on the UI thread through UIInvoke. It reads the current page as the card-view or
        /// table-view interface, depending on IsCardView, and closes whichever of its two menus
        /// exist.
        /// </summary>
        private void HideContextMenu() => UIInvoke(() =>
        {
            if (TasksViewModel.IsCardView)
            {
                var mainPage = TasksViewModel.CurrentPage as ITasksCardViewPage;
                // ensure if this is called before the page has loaded
                if (mainPage.TaskContextMenu != null)
                {
                    mainPage.TaskContextMenu.IsOpen = false;
                }
                if (mainPage.TaskActionMenuPopup != null)
                {
                    mainPage.TaskActionMenuPopup.IsOpen = false;
                }
            }
            else
            {
                var mainPage = TasksViewModel.CurrentPage as ITasksTableViewPage;
                // ensure if this is called before the page has loaded
                if (mainPage.TaskContextMenu != null)
                {
                    mainPage.TaskContextMenu.IsOpen = false;
                }
                if (mainPage.TaskActionMenuPopup != null)
                {
                    mainPage.TaskActionMenuPopup.IsOpen = false;
                }
            }
        });

        /// <summary>
        /// Built from the task id, for example "taskId_42" for task 42.
        /// </summary>
        public override string AutomationId => $"taskId_{Model.Id}";

        /// <summary>
        /// A single static converter is shared by every instance to format AssignDate and DueDate
        /// ticks.
        /// </summary>
        private static LongToShortDateConverter _longToShortDateConverter = new LongToShortDateConverter();


        #region CHANGE RES
        public async Task ViewTaskResponse(ITaskViewModel taskVM)
        {
            // When offline, a notification is shown and nothing else happens.
            if (!_interopService.GetInternetConnectionState())
            {
                NegativeNotification(NotificationTypes.ActionNotAvailableOffline);
                return;
            }
            // A task without a Response does nothing.
            if (Model.Response is not null)
            {
                // When no CancellationTokenSource exists, the default token is used, which never
                // cancels.
                Result<(string ResponseUrl, string RespondentName, DateTime UpdateDate)> responseParams = await _taskManagementService.GetManagedTaskResponseParams(Model, CancellationTokenSource?.Token ?? default);
                // On success, this navigates with the update date as a short date string, the
                // respondent name and an empty third value. On failure, it logs and shows a
                // localized warning.
                responseParams.Match(
                Succ: responseParams => _navigationService.NavigateToRBR(
                    new TeamTaskRBRInfo(
                        responseParams.UpdateDate.ToShortDateString(),
                        responseParams.RespondentName,
                        string.Empty),
                    new TeamTaskRBRUrl(responseParams.ResponseUrl)),
                Fail: ex =>
                {
                    Logger.Error($"An exception occured when trying to open RBR for response {Model.Response.OfflineId}: {ex.Message}");
                    ShowWarningDialog(ResourceHandler.GetResource<string>("Tasks.Management.ViewRBRErrorTextLabel"),
                        ResourceHandler.GetResource<string>("Tasks.Management.ViewRBRErrorHeaderLabel"));

                    // Unit.Default gives the failure branch a value, so both branches of Match
                    // produce a result.
                    return Unit.Default;
                });
            }
        }
        #endregion CHANGE RES


        /// <summary>
        /// Works through IPageWithContextMenu, so it covers the card and table pages alike. The
        /// popup is closed through UIInvoke, while the context menu is closed directly.
        /// </summary>
        private void CloseActionMenu()
        {
            var currentPage = TasksViewModel.CurrentPage as IPageWithContextMenu;
            // ensure if this is called before the page has loaded
            if (currentPage.TaskContextMenu != null)
            {
                currentPage.TaskContextMenu.IsOpen = false;
            }
            // Couldn't figure out why this needs to be invoked manually
            // Probably because the popup was moved outside the scope of the data template
            if (currentPage.TaskActionMenuPopup != null)
            {
                _ = UIInvoke(() => currentPage.TaskActionMenuPopup.IsOpen = false);
            }
            // The event is published after the menus are closed, so other listeners can close the
            // change-assignee popup as well.
            EventBus.Publish(new TaskDetailsChangeAssigneePopupCloseRequested());
        }

                #region INTERFACE IMPLEMENTATION

        /// <summary>
        /// 0 stands for "no assign date". AssignDateAsString and the search code rely on it.
        /// </summary>
        public long AssignDate => Model.AssignDate.Match(
            d => d.Ticks,
            () => 0
        );

        [Searchable(false)]
        public string AssignDateAsString => AssignDate > 0 ? (string)_longToShortDateConverter.Convert(AssignDate, typeof(string), null, null) : string.Empty;

        [Searchable(false)]
        public string Assignee => Model.Assignee != null ? Model.Assignee.Name : ResourceHandler.GetResource<string>("Tasks.CardView.UnassignedLabel");

        /// <summary>
        /// Per-task permissions, when present, take precedence. Otherwise the definition's
        /// RequireDueDate decides.
        /// </summary>
        public bool ChangeDueDateButtonVisible => Model.TaskPermissions != null ? Model.TaskPermissions.ChangeDueDate : TaskDefinition.Model.RequireDueDate;

        /// <summary>
        /// Read from the connection state on every access, as are the other enablement flags below
        /// that call GetInternetConnectionState.
        /// </summary>
        public bool ChangeDueDateButtonEnabled => _interopService.GetInternetConnectionState();

        public bool ChangeStatusButtonEnabled => false;

        public bool ChangeStatusButtonVisible => false;

        /// <summary>
        /// 0 stands for "no due date". IsDueDateEmpty and RawDueDate build on this.
        /// </summary>
        public long DueDate => Model.DueDate.Match(
            d => d.Date.Ticks,  // Only time for due date is 12am based on server's timezone. When transfered to the client's timezone, the time might shift and affect the date alone. Thus, Date is used instead
            () => 0
        );

        [Searchable(false)]
        public string DueDateAsString => DueDate > 0 ? (string)_longToShortDateConverter.Convert(DueDate, typeof(string), null, null) : string.Empty;

        public bool FilloutButtonVisible => false;

        public IResponseViewModel FormResponseViewModel => null;

        /// <summary>
        /// The closed flag comes from the definition's status entry for this task's StatusId.
        /// </summary>
        public bool IsClosed => TaskDefinition.Statuses[Model.StatusId].Closed;

        public bool IsInactive => false;

        public bool IsActionMenuEnabled => true;

        public bool IsModified => false;

        /// <summary>
        /// A null Updated gives 0.
        /// </summary>
        public long Updated => Model.Updated is null ? 0 : Model.Updated.Value.Ticks;

        /// <summary>
        /// The cast is needed because GetIsOverdue is reached through the ITaskViewModel type.
        /// </summary>
        public bool IsOverdue => ((ITaskViewModel)this).GetIsOverdue();

        // Used to find closed and overdue tasks and highlight the closedDate
        public bool HighlightOverdue => IsOverdue && !IsClosed;

        /// <summary>
        /// TaskUnSelected is published only on a true-to-false change, and before the field is
        /// updated. The bulk actions view model is told to select or unselect on every assignment,
        /// even when the value does not change.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected && !value)
                {
                    EventBus.Publish(new TaskUnSelected(TaskId));
                }
                _isSelected = value;
                OnPropertyChanged();
                if (_isSelected)
                {
                    TasksViewModel.BulkActionsViewModel.SelectTask(this);
                }
                else
                {
                    TasksViewModel.BulkActionsViewModel.UnselectTask(this);
                }
            }
        }

        public bool IsUnread => false;

        public string IsUploaded => string.Empty;

        public bool PinButtonVisible => false;

        public bool Pinned => false;

        public bool PinnedButtonVisible => false;

        public long RawDueDate => DueDate;

        public bool ReadUnread => false;

        /// <summary>
        /// Permissions, when present, decide. Otherwise the definition's Assign flag does.
        /// </summary>
        public bool ReassignVisible => Model.TaskPermissions != null ? Model.TaskPermissions.Reassign : TaskDefinition.Model.Assign;

        public bool HistorySelected
        {
            get => _historySelected;
            set
            {
                _historySelected = value;
                OnPropertyChanged();
            }
        }

        public FormResponse Response { get => null; set { } }

        [Searchable(false)]
        public string Status => TaskDefinition.Statuses[Model.StatusId].Title;

        [Searchable(false)]
        public string Summary => Model.Summary;

        [Searchable(false)]
        public string Description => Model.Description;

        public long TaskDefinitionId => TaskDefinition.TaskDefinitionId;

        public string TaskDefinitionName => TaskDefinition.Title;

        /// <summary>
        /// With permissions, unassigning also needs a current assignee. AssigneeId is 0 when
        /// Model.AssigneeId is null. Without permissions, only the definition's Unassign flag
        /// counts.
        /// </summary>
        public bool UnassignVisible => Model.TaskPermissions != null ? Model.TaskPermissions.Unassign && this.AssigneeId > 0 : TaskDefinition.Model.Unassign;

        public bool UnPinnedButtonVisible => false;

        public bool UploadButtonVisible => false;

        public bool Uploaded => true;
        public bool Uploading { get => false; set { } }
        public int UploadProgress { get => 0; set { } }

        public UploadStatus UploadStatus => UploadStatus.Yes;

        /// <summary>
        /// A view-form action exists only when the definition has a FormId above 0.
        /// </summary>
        public bool ViewFormButtonVisible => TaskDefinition.Model.FormId > 0;

        public bool IsDueDateEmpty => RawDueDate == 0;

        /// <summary>
        /// Reading this property runs GetFoundText, which also sets the found-property fields and
        /// raises their change notifications.
        /// </summary>
        public string FoundCustomPropertyText => GetFoundText();

        public bool IsHiddenPropertyFound => HiddenPropertyFound();

        /// <summary>
        /// Uses the same GetFoundText as FoundCustomPropertyText, with the same side effects.
        /// </summary>
        public string FoundHiddenCustomPropertyText => GetFoundText();

        /// <summary>
        /// True when a custom property matched and no general property did, or when the assign date
        /// or description text matched. ContainsKey comes before each indexer read.
        /// </summary>
        public bool IsCustomPropertyFound => (!this.IsGeneralPropertyFound && this.FirstFoundCustomProperty != null) ||
            (FoundProperties.ContainsKey(nameof(AssignDateAsString)) && !string.IsNullOrEmpty(FoundProperties[nameof(AssignDateAsString)])) ||
            (FoundProperties.ContainsKey(nameof(Description)) && !string.IsNullOrEmpty(FoundProperties[nameof(Description)]));

        public long Id => Model.Id;

        public string UniqueId => Model.Id.ToString();

        public long TaskId => Model.Id;

        public long StatusId => Model.StatusId;
        /// <summary>
        /// A null assignee id gives 0.
        /// </summary>
        public long AssigneeId => Model.AssigneeId.GetValueOrDefault();

        public string ResponseOfflineId => Model.Response?.OfflineId;

        // expanded from before to use the interop service
        public bool ReassignButtonEnabled => _interopService.GetInternetConnectionState();

        // expanded from before to use the interop service
        public bool UnassignButtonEnabled => _interopService.GetInternetConnectionState();

        public bool ViewFormButtonEnabled => _interopService.GetInternetConnectionState();

        public bool IsManaged => true;

        public bool IsUnassigned => Model.Assignee == null;

        /// <summary>
        /// Hidden when there are no permissions. With permissions, it needs ReassignToMe and an
        /// assignee other than the current user's ContactId, which counts as 0 without sync
        /// settings. For example, a task assigned to contact 7 hides the action for user 7 and
        /// shows it for user 9.
        /// </summary>
        public bool AssignToMeVisible => Model.TaskPermissions != null
            ? Model.TaskPermissions.ReassignToMe && AssigneeId != _userService.SyncSettings.Match(settings => settings.ContactId, () => 0)
            : false;
        /// <summary>
        /// The menu shows only for a selectable task, outside bulk selection, and when at least one
        /// of the four actions is visible.
        /// </summary>
        public bool TaskActionMenuVisible => TasksViewModel.BulkActionsViewModel.IsTaskAvailableForSelection(this)
            && !TasksViewModel.BulkActionsViewModel.SelectionInProgress
            && (ChangeDueDateButtonVisible || AssignToMeVisible || ReassignVisible || UnassignVisible);

        public bool ChangeAssigneeButtonVisible => ReassignVisible || UnassignVisible || AssignToMeVisible;

        // Currently not visible on Telvolia since only managed tasks are synced
        public bool IsNotAvailableVisible => false;

        public bool IsNotSyncedProperlyVisible => false;

        public bool IsUptodateVisible => false;

        public IEnumerable<ITaskHistoryItemViewModel> History
        {
            get => _history;
            private set
            {
                _history = value;
                OnPropertyChanged();
            }
        }

        public IEnumerable<ITaskHistoryItemViewModel> DisplayedHistory
        {
            get => _displayedHistory;
            private set
            {
                _displayedHistory = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This and the next three flags are all derived from the same connection state, read at
        /// each access.
        /// </summary>
        public bool TaskHistoryEnabled => _interopService.GetInternetConnectionState();

        public bool NoInternetConnection => !_interopService.GetInternetConnectionState();
        public bool TabsPanelVisible => !NoInternetConnection;

        public bool AssignToMeEnabled => !NoInternetConnection;

        public bool TaskHistoryLoadInProgress
        {
            get => _taskHistoryLoadInProgress;
            set
            {
                _taskHistoryLoadInProgress = value;
                OnPropertyChanged();
            }
        }

        public bool StatusChangeRequested { get => false; set { } }

        public bool IsHighlighted => false;

        // This is for the styling of a task and prevents the present style of .NoMatch from being applied and make it translucent
        public bool IsFilteredOut => !TasksViewModel.FilterTask(TasksViewModel.FilterSet, this, false);

        /// <summary>
        /// A task without a creator gives 0.
        /// </summary>
        public long Creator => Model.Creator?.Id ?? 0;

        /// <summary>
        /// UploadStatus is fixed at Yes, so this is false.
        /// </summary>
        public bool IsUploadFailed => UploadStatus == UploadStatus.Failed;

        public bool EditFormVisible => false;

        public bool CommandInProgress
        {
            get => _commandInProgress;
            set
            {
                _commandInProgress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Closed tasks use their own gradient colour resources, in this property and the next.
        /// </summary>
        public System.Windows.Media.Color ContextSearchGradientStop1Color => IsClosed
            ? ResourceHandler.GetResource<System.Windows.Media.Color>("ContextSearchGradientStop1ClosedTaskColor")
            : ResourceHandler.GetResource<System.Windows.Media.Color>("ContextSearchGradientStop1Color");

        public System.Windows.Media.Color ContextSearchGradientStop2Color => IsClosed
            ? ResourceHandler.GetResource<System.Windows.Media.Color>("ContextSearchGradientStop2ClosedTaskColor")
            : ResourceHandler.GetResource<System.Windows.Media.Color>("ContextSearchGradientStop2Color");
        #endregion INTERFACE IMPLEMENTATION

        /// <summary>
        /// The due date shows only when the definition requires one and the task has a non-zero due
        /// date.
        /// </summary>
        public bool ShowDueDate => this.TaskDefinition.Model.RequireDueDate && !this.IsDueDateEmpty;

        public bool IsAvailableForSelection => TasksViewModel.BulkActionsViewModel.IsTaskAvailableForSelection(this);
        public string CreatedBy => Model.CreatedBy;
        public bool HaveDescription => !string.IsNullOrWhiteSpace(this.Description);

        /// <summary>
        /// Changes the task due date. Returns whether the task's due date was actually changed. This is easily determined by whether the task was successfully uploaded.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ChangeTaskDueDate(DateTime newDueDate)
        {
            // For dropping the due date which is not required in the default dropping due date date selector
            var dueDateWithoutTimezone = new DateTimeOffset(newDueDate.Ticks, _userService.SyncSettings.Match(settings => settings.TimeZoneId, () => string.Empty).ServerTimeZoneOffset);
            // The new DateTimeOffset keeps the ticks of the chosen DateTime and attaches the
            // server offset for the user's TimeZoneId, so the picked wall-clock value is kept as
            // it is. The result is whatever the service returns.
            return await _taskManagementService.ChangeTaskDueDate(this.Model, dueDateWithoutTimezone, false, this.CancellationTokenSource?.Token ?? default);
        }

        /// <summary>
        /// Team tasks cannot be pinned, so this reports false at once.
        /// </summary>
        public Task<bool> PinTask() => Task.FromResult(false);

        public void SetCustomProperties(IEnumerable<MyTaskPropertyValue> taskPropertyValues)
        {
            // Team task do not have manager-only properties
        }

        public Task<bool> UploadTask(bool silentMode) => Task.FromResult(false);

        protected override ILogger CreateLogger(ILogger parentLogger)
        {
            // Each log entry from this view model is tagged with the task definition id, the task
            // id and the concrete view model type.
            return parentLogger
                .ForFuncContext(nameof(Model.TaskDefinitionId), () => this.Model.TaskDefinitionId)
                .ForFuncContext(nameof(Model.Id), () => this.Model.Id)
                .ForFuncContext("SuccessorContext", () => this.GetType());
        }

        public async Task LoadTaskHistory()
        {
            // The flag is set before the try, so the finally always clears it.
            TaskHistoryLoadInProgress = true;
            try
            {
                // Always clean old history before loading the new one
                UIInvoke(() => History = null);
                // The service's history list is returned with the oldest entry last.
                IEnumerable<TaskHistoryDTO> items = await _taskManagementService.GetTaskHistory(Model, CancellationTokenSource?.Token ?? default);

                // Latest report of history indicates the most recent item in a list can be a non-creation
                // and the story can not contain the creation item, however, data might have been corrupted
                // in the past and this extra processing is kept for robustness

                // Take last item as this is the oldest report in the history.
                TaskHistoryDTO creationItem = items.LastOrDefault();
                // The creation entry is found by reference equality with the last DTO. With three
                // items, only the third is flagged. With none, LastOrDefault is null, no entry
                // matches and History becomes an empty array. The feature check runs for every
                // item.
                History = items.Map(itemDTO => _taskHistoryItemFactory(itemDTO, itemDTO == creationItem, _featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398)))
                    .ToArray();
                // After each load, only the first entry is shown until the list is expanded.
                SetFirstTaskHistoryItem();
            }
            finally
            {
                // Runs even when loading fails, so the view is refreshed and the spinner cleared
                // before the exception moves on. A scroll reset is requested either way.
                OnPropertyChanged(nameof(History));
                TaskHistoryLoadInProgress = false;
                EventBus.Publish(new TaskHistoryScrollResetRequested());
            }
        }

        private void SetFirstTaskHistoryItem()
        {
            // An empty history gives an empty array, otherwise a one-element array.
            var first = History.HeadOrNone();
            DisplayedHistory = first.Match(
                (item) => new[] { item },
                () => []);
        }

        public void InitSearchablePropertiesDictionary()
        {
            // Resets FoundProperties through the base overload and clears both first-found fields,
            // so earlier results do not carry over.
            InitSearchablePropertiesDictionary(FoundProperties);
            FirstFoundCustomProperty = null;
            FirstFoundHiddenCustomProperty = null;
        }

        /// <summary>
        /// Checks three sources in order: the assign date, then the description, then the first
        /// found custom property's value. The first one that matches supplies the text. The indexer
        /// needs the AssignDateAsString and Description keys to exist, as
        /// InitSearchablePropertiesDictionary sets them up. A null SearchPhrase gives empty text.
        /// </summary>
        private string GetFoundText()
        {
            var value = string.Empty;
            if (SearchPhrase != null)
            {
                if (!string.IsNullOrEmpty(FoundProperties[nameof(AssignDateAsString)]))
                {
                    value = MyTaskViewModel.GetFoundText(AssignDateAsString, SearchPhrase, 80);
                    // The label shown for an assign-date match comes from the
                    // ContextSearch.AssigneeOn resource.
                    FirstFoundCustomProperty = new CustomPropertyViewModel()
                    {
                        Label = GetResource("ContextSearch.AssigneeOn")
                    };
                    OnPropertyChanged(nameof(FirstFoundCustomProperty));

                    return value;
                }
                else if (!string.IsNullOrEmpty(FoundProperties[nameof(Description)]))
                {
                    value = MyTaskViewModel.GetFoundText(Description, SearchPhrase, 80);
                    FirstFoundCustomProperty = new CustomPropertyViewModel()
                    {
                        Label = GetResource("ContextSearch.DescriptionLabel")
                    };
                    // A description match fills both the visible and the hidden first-found
                    // property, so HiddenPropertyFound and IsCustomPropertyFound both see it.
                    FirstFoundHiddenCustomProperty = new CustomPropertyViewModel()
                    {
                        Label = GetResource("ContextSearch.DescriptionLabel")
                    };
                    OnPropertyChanged(nameof(FirstFoundCustomProperty));
                    OnPropertyChanged(nameof(FirstFoundHiddenCustomProperty));
                    return value;
                }
                else if (FirstFoundCustomProperty is not null)
                {
                    if (FirstFoundCustomProperty.Value is not null)
                    {
                        // A null result becomes an empty string. A custom property without a value
                        // leaves the text empty.
                        value = MyTaskViewModel.GetFoundText(FirstFoundCustomProperty.Value, SearchPhrase, 80) ?? "";
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Check whether task is "filtered out", i.e. custom property is not 
        /// shown for the task, but it was found by a search upon request from IAllTaskCustomProperties.
        /// </summary>
        /// <returns>Whether the property was found but filtered out</returns>
        private bool HiddenPropertyFound()
        {
            // A general match in any property other than Description means the task is not treated
            // as having a hidden match.
            if (IsGeneralPropertyFound
                && FoundProperties.Any(a => a.Key != nameof(Description) && !string.IsNullOrEmpty(a.Value)))
            {
                return false;
            }

            // For a specific task definition, the hidden first-found property is checked. For the
            // all-tasks definition, the visible one is checked. A description match counts in both
            // cases.
            if (!TasksViewModel.SelectedTaskDefinition.IsAllTasksTD)
            {
                return (!IsGeneralPropertyFound &&
                    FirstFoundHiddenCustomProperty is not null) ||
                    (FoundProperties.ContainsKey(nameof(Description)) && !string.IsNullOrEmpty(FoundProperties[nameof(Description)]));
            }
            else
            {
                return (!IsGeneralPropertyFound &&
                    FirstFoundCustomProperty is not null) ||
                    (FoundProperties.ContainsKey(nameof(Description)) && !string.IsNullOrEmpty(FoundProperties[nameof(Description)]));
            }
        }

        /// <summary>
        /// These personal-task operations do nothing for team tasks and report false.
        /// </summary>
        public Task<bool> UnAssignTask(bool silentMode, CancellationToken cancellationToken) => Task.FromResult(false);

        public Task<bool> ReassignTask(long newAssigneeId) => Task.FromResult(false);

        public Task<bool> ChangeTaskStatus(bool silentMode, MyTaskStatus newStatus) => Task.FromResult(false);

        public bool IsEditAllowed() => false;
    }
}
