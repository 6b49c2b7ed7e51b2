/*
 * View model for a single task card or table row. It exposes the Model's fields, the visibility
 * and enabled flags, and the commands used by the task list, the details view and bulk selection.
 * The constructor stores services, builds custom property view models, creates a response view
 * model when the definition has a form, creates commands and subscribes to the bus events handled
 * in the Events part. Commands go through the task service and dialogs, then call InvalidateAll
 * and publish bus events such as TaskModified. Unassign and reassign upload local changes first
 * when the task is modified. The search members build short snippets around a matched phrase.
 */
using TelvoLia.SDK.Core;
using System.Windows.Media;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.Common;
using TelvoLia.Common.Attributes;
using TelvoLia.SDK.UI.Voting;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Converters;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.DTO.Extensions;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;
public partial class MyTaskViewModel : ViewModelBase, IMyTaskViewModel, IUploadable
{
    private readonly IUserService _userService;
    private readonly ITaskService _taskService;
    private readonly ITasksService _tasksService;
    private readonly ISyncService _syncService;
    private readonly IInteropService _interopService;
    private readonly IAnalyticsService _analyticsService;
    private readonly IDomainDialogService _domainDialogService;
    private readonly ReassignMyTaskVMFactory _reassignTaskVMFactory;
    /// <summary>
    /// Used here only to cancel an in-flight upload for this Model. The upload itself goes through
    /// the task service.
    /// </summary>
    private readonly IUploader<ITaskUploadContext, MyTask> _taskUploader;
    /// <summary>
    /// Backs Model. Replacing it raises a change notification for every property.
    /// </summary>
    private MyTask _model;
    private string _assigneeFormatted;
    private bool _isSelected, _isHighlighted, _uploading, _commandInProgress;
    private int _uploadProgress;

    /// <summary>
    /// Fields and TaskDefinition are set before SetCustomProperties, IsEditAllowed and GetTaskDTO
    /// run, because those read them. The commands are created before the subscriptions because
    /// OnAppStateChanged executes ChangeTaskStatusCommand.
    /// </summary>
    public MyTaskViewModel(
        IEventBus eventBus,
        IUserContext userContext,
        IUserService userService,
        ITaskService taskService,
        ITasksService tasksService,
        ISyncService syncService,
        IInteropService interopService,
        IAnalyticsService analyticsService,
        IDomainDialogService domainDialogService,
        ReassignMyTaskVMFactory reassignTaskVMFactory,
        IUploader<ITaskUploadContext, MyTask> taskUploader,
        ExtendedResponseFactory responseFactory,
        MyTask task,
        ITaskDefinitionViewModel taskDefinitionViewModel,
        IEnumerable<MyTaskPropertyValue> properties,
        string assignee,
        FormResponse response,
        Serilog.ILogger logger) : base(eventBus, userContext, logger)
    {
        _userService = userService;
        _taskService = taskService;
        _tasksService = tasksService;
        _syncService = syncService;
        _interopService = interopService;
        _analyticsService = analyticsService;
        _domainDialogService = domainDialogService;
        _reassignTaskVMFactory = reassignTaskVMFactory;
        _taskUploader = taskUploader;
        _model = task;
        TaskDefinition = taskDefinitionViewModel;
        _assigneeFormatted = assignee;
        Response = response;
        SetCustomProperties(properties);
        // A task whose definition has a form opens its response through a response view model.
        if (taskDefinitionViewModel.HasAttachedForm)
        {
            // IsEditAllowed is evaluated once here, so the response view model gets the edit
            // permission that holds at construction time.
            FormResponseViewModel = responseFactory(taskDefinitionViewModel.FormViewModel, response, IsEditAllowed(), GetTaskDTO(task, taskDefinitionViewModel), this);
        }
        CreateCommands();

        // All eleven subscriptions use SubscriptionLifetime.Scoped with UserContext. Only the
        // AppStateChanged subscription also passes a predicate, which reads StatusChangeRequested.
        EventBus.Subscribe<ResponseChanged>(OnResponseChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TelvoLia.SDK.DTO.Tasks.TaskUpdatedFromForm>(OnTaskUpdatedFromForm, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUploadStarted>(OnTaskUploadStarted, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUploadProgressChanged>(OnTaskUploadProgressChanged, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskUploaded>(OnTaskUploaded, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskHighlightingRequested>(OnTaskHighlightingRequested, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TaskHighlightingDismissRequested>(OnTaskHighlightingDismissRequested, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksSelectionCleared>(OnTasksSelectionCleared, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksSelectionStarted>(OnTasksSelectionStarted, SubscriptionLifetime.Scoped, UserContext)
            .Subscribe<TasksInvalidationRequested>(OnTasksInvalidationRequested, SubscriptionLifetime.Scoped, UserContext)
            // A status change asked for while the task's form was open is offered once the app state changes.
            .Subscribe<AppStateChanged>(OnAppStateChanged, _ => StatusChangeRequested, SubscriptionLifetime.Scoped, UserContext);
    }

    public ITaskDefinitionViewModel TaskDefinition { get; }
    public ITasksViewModel TasksViewModel { get; set; }
    public IResponseViewModel FormResponseViewModel { get; }
    public FormResponse Response { get; set; }
    /// <summary>
    /// CustomProperties and the three view model arrays below are rebuilt together by
    /// SetCustomProperties and replaced as whole arrays.
    /// </summary>
    public MyTaskPropertyValue[] CustomProperties { get; private set; }
    public ICustomPropertyViewModel[] CustomPropertiesViewModels { get; private set; }
    public ICustomPropertyViewModel[] CustomPropertiesViewModelsFiltered { get; private set; }
    public ICustomPropertyViewModel[] CustomPropertiesViewModelsDetailsView { get; private set; }
    /// <summary>
    /// Keyed by property name. The search code reads the keys "AssignDateAsString" and
    /// "Description" from it.
    /// </summary>
    public IDictionary<string, string> FoundProperties { get; } = new Dictionary<string, string>();
    public ICustomPropertyViewModel FirstFoundCustomProperty { get; set; }
    public ICustomPropertyViewModel FirstFoundHiddenCustomProperty { get; set; }
    public List<ICustomPropertyViewModel> FoundCustomProperties { get; } = [];
    public string SearchPhrase { get; set; }
    public bool IsGeneralPropertyFound { get; set; }
    public bool StatusChangeRequested { get; set; }
    /// <summary>
    /// Invoked with this view model by OnAppStateChanged after the delayed status change.
    /// </summary>
    public Option<Action<ITaskViewModel>> PostStatusChangeRequestedAction { get; set; }
    /// <summary>
    /// Replaced on every UploadTask call. The upload completion callback reads it to tell a
    /// cancelled upload from a failed one.
    /// </summary>
    public CancellationTokenSource UploadCTS { get; set; }
    public IEnumerable<ITaskHistoryItemViewModel> History => [];
    public IEnumerable<ITaskHistoryItemViewModel> DisplayedHistory => [];

    /// <summary>
    /// Each typed command is also exposed as ICommand through an explicit interface implementation.
    /// All of them are assigned once in CreateCommands.
    /// </summary>
    public RelayCommand<ITaskViewModel> SelectTaskCommand { get; private set; } ICommand ITaskViewModel.SelectTaskCommand => SelectTaskCommand;
    public RelayCommand<ITaskViewModel> OpenTaskDetailsCommand { get; private set; } ICommand ITaskViewModel.OpenTaskDetailsCommand => OpenTaskDetailsCommand;
    public RelayCommand<ITaskViewModel> PinUnpinTaskCommand { get; private set; } ICommand ITaskViewModel.PinUnpinTaskCommand => PinUnpinTaskCommand;
    public RelayCommand<ITaskViewModel> ChangeTaskStatusCommand { get; private set; } ICommand ITaskViewModel.ChangeTaskStatusCommand => ChangeTaskStatusCommand;
    public RelayCommand<ITaskViewModel> UnassignCommand { get; private set; } ICommand ITaskViewModel.UnassignCommand => UnassignCommand;
    public RelayCommand<ITaskViewModel> ReassignCommand { get; private set; } ICommand ITaskViewModel.ReassignCommand => ReassignCommand;
    public RelayCommand<ITaskViewModel> ChangeAssigneeCommand { get; private set; } ICommand ITaskViewModel.ChangeAssigneeCommand => ChangeAssigneeCommand;
    public RelayCommand<ITaskViewModel> ChangeDueDateCommand { get; private set; } ICommand ITaskViewModel.ChangeDueDateCommand => ChangeDueDateCommand;
    public RelayCommand<ITaskViewModel> UploadTaskCommand { get; private set; } ICommand ITaskViewModel.UploadTaskCommand => UploadTaskCommand;
    public RelayCommand<ITaskViewModel> CancelUploadTaskCommand { get; private set; } ICommand ITaskViewModel.CancelUploadTaskCommand => CancelUploadTaskCommand;
    public RelayCommand<ITaskViewModel> ViewFormCommand { get; private set; } ICommand ITaskViewModel.ViewFormCommand => ViewFormCommand;
    public RelayCommand<ITaskViewModel> FilloutFormCommand { get; private set; } ICommand ITaskViewModel.FilloutFormCommand => FilloutFormCommand;
    public ActionCommand<ITaskViewModel> MainActionCommand { get; private set; } ICommand ITaskViewModel.MainActionCommand => MainActionCommand;
    public ActionCommand<ITaskViewModel> AltMainActionCommand { get; private set; } ICommand ITaskViewModel.AltMainActionCommand => AltMainActionCommand;
    public ActionCommand<ITaskViewModel> MassSelectionActionCommand { get; private set; } ICommand ITaskViewModel.MassSelectionActionCommand => MassSelectionActionCommand;
    // Own tasks have no history and no assign-to-me.
    public ICommand AssignToMeCommand { get; }
    public ICommand ToggleTaskHistoryList { get; }
    public ICommand DetailsTabSelectionChangedCommand { get; }

    /// <summary>
    /// True when the definition allows modifying closed tasks, or when the current status is known
    /// not to be closed. A null TaskDefinition gives false, because null == false is false.
    /// </summary>
    public bool IsEditAllowed() => (TaskDefinition?.Model?.ModifyClosedTask ?? false) || (TaskDefinition?.IsClosedTaskStatus(Model.StatusId) == false);
    /// <summary>
    /// A task with a server TaskId such as 42 gets "taskId_42". Before it has one, the offline
    /// response id is used.
    /// </summary>
    public override string AutomationId => Model.TaskId > 0 ? $"taskId_{Model.TaskId}" : $"taskOfflineId_{Model.ResponseOfflineId}";

    /// <summary>
    /// The context values are given as functions of Model, not as values fixed when the logger is
    /// created.
    /// </summary>
    protected override Serilog.ILogger CreateLogger(Serilog.ILogger parrentLogger) => parrentLogger
        .ForFuncContext("TaskDefinitionId", () => Model.TaskDefinitionId)
        .ForFuncContext("TaskId", () => Model.TaskId)
        .ForFuncContext("SuccessorContext", () => GetType());

    /// <summary>
    /// Shared by all instances to format AssignDate and DueDate as short date strings.
    /// </summary>
    private static readonly LongToShortDateConverter _longToShortDateConverter;

    static MyTaskViewModel() => _longToShortDateConverter = new LongToShortDateConverter();

    /// <summary>
    /// Builds one entry per definition property, sorted by Id, so positions follow the definition
    /// and not the input order. A value matches when its ValueId equals the PropertyId, and a
    /// missing value becomes a placeholder with Id -1 and a null Value. For example, definition
    /// properties 1, 2 and 3 with input only for 2 give three entries, two of them placeholders.
    /// Inputs with no matching definition property are dropped.
    /// </summary>
    public void SetCustomProperties(IEnumerable<MyTaskPropertyValue> taskPropertyValues)
    {
        var tdProperties = TaskDefinition.CustomProperties.Values.OrderBy(a => a.Id).ToArray();
        CustomProperties = new MyTaskPropertyValue[tdProperties.Length];

        for (var i = 0; i < CustomProperties.Length; i++)
        {
            var tdProperty = tdProperties[i];
            CustomProperties[i] = taskPropertyValues.Find(a => a.ValueId == tdProperty.PropertyId)
                .Match(a => a,
                    () => new MyTaskPropertyValue()
                    {
                        Id = -1,
                        TaskId = Model.Id,
                        Value = null,
                        ValueId = tdProperty.PropertyId
                    });
        }

        // Each view model looks up its definition by ValueId, the same key the placeholders use,
        // so every entry finds its definition.
        CustomPropertiesViewModels = [.. CustomProperties.Map(a => new CustomPropertyViewModel()
        {
            Label = TaskDefinition.CustomProperties[a.ValueId].Title,
            Value = a.Value,
            Definition = TaskDefinition.CustomProperties[a.ValueId],
            Model = a,
            ParsedValue = ParseValue(a.Value, TaskDefinition.CustomProperties[a.ValueId])
        })];

        // Keeps only the properties whose definition has Filter set.
        CustomPropertiesViewModelsFiltered = [.. CustomPropertiesViewModels.Filter(a => a.Definition.Filter)];

        // The details view shows only properties marked TaskDetail that have a non-empty value, so
        // placeholders never appear there.
        CustomPropertiesViewModelsDetailsView =
            [.. CustomPropertiesViewModels.Filter(a => a.Definition?.TaskDetail == true && !string.IsNullOrEmpty(a.Value))];
    }

    /// <summary>
    /// Amount, percent, natural-number and number types become a double or null. DATE becomes
    /// ticks, or 0L when parsing fails, and any other type keeps the raw string.
    /// </summary>
    private object ParseValue(string value, TaskDefinitionCustomProperty taskDefinitionCustomProperty)
        => taskDefinitionCustomProperty.ValueType switch
        {
            SDK.DTO.ValueType.AMOUNT => TryParseToNumber(value),
            SDK.DTO.ValueType.PERCENT => TryParseToNumber(value),
            SDK.DTO.ValueType.NUMBER_NATURAL => TryParseToNumber(value),
            SDK.DTO.ValueType.NUMBER => TryParseToNumber(value),
            SDK.DTO.ValueType.DATE => TryParseToDate(value, taskDefinitionCustomProperty.ValueFormat),
            _ => value
        };

    /// <summary>
    /// Builds a snapshot of the task and its definition for the form response view model. Missing
    /// summary and description expressions fall back to the definition's defaults. Created is
    /// paired with the local offset in effect now. The final argument is null.
    /// </summary>
    public static VotingTaskDTO GetTaskDTO(MyTask model, ITaskDefinitionViewModel taskDefinitionViewModel)
    {
        var id = model.TaskId;
        var statusId = model.StatusId;
        var description = model.Description;
        var descriptionExpression = model.DescriptionExpression ?? taskDefinitionViewModel.Model.DefaultTaskDescription;
        var summary = model.Summary;
        var summaryExpression = model.SummaryExpression ?? taskDefinitionViewModel.Model.DefaultTaskSummary;
        var offset = new DateTimeOffset(model.Created, DateTimeOffset.Now.Offset);
        var taskDefinitionId = taskDefinitionViewModel.Model.TaskDefinitionId;
        var activeForDays = taskDefinitionViewModel.Model.ActiveForDays;
        var requireFormSubmissionToCloseTask = taskDefinitionViewModel.Model.RequireFormSubmissionToCloseTask;
        var statusQuestionId = taskDefinitionViewModel.Model.StatusQuestionId;
        var customProperties = taskDefinitionViewModel.CustomProperties.Map(a => new PropertyDTO(a.Value.PropertyId, a.Value.QuestionId, a.Value.AnswerId, a.Value.ValueType)).ToArray();
        return new(id, statusId, summary, summaryExpression, description, descriptionExpression, offset, new TaskDefinitionDTO(taskDefinitionId, activeForDays, requireFormSubmissionToCloseTask, statusQuestionId, taskDefinitionViewModel.Statuses.Values.Map(a => new StatusDTO(a.StatusId, a.AnswerId, a.Closed, a.IsDefault)).ToArray(), customProperties), null);
    }

    private void CreateCommands()
    {
        SelectTaskCommand = new(taskViewModel =>
        {
            // Toggles selection. The IsSelected setter ignores the change during a sync.
            IsSelected = !IsSelected;
            InvalidateAll();
            HideContextMenu();
        }, this, UICommands.TaskSelect);
        OpenTaskDetailsCommand = new(
            taskVm =>
            {
                // Makes this the selected task before showing the details view, so the view opens
                // on it.
                TasksViewModel.SelectedTask = this;
                TasksViewModel.TaskDetailsViewVisible = true;
            },
            this, UICommands.TasksOpenTaskDetailsView);
        PinUnpinTaskCommand = new(
            async taskViewModel =>
            {
                // CurrentPage is expected to be the card page in card view and the table page
                // otherwise. The as-cast result is used without a null check.
                if (TasksViewModel.IsCardView)
                {
                    var cardview = TasksViewModel.CurrentPage as ITasksCardViewPage;
                    if (cardview.TaskContextMenu is not null)
                    {
                        cardview.TaskContextMenu.IsOpen = false;
                    }
                }
                else
                {
                    var tableview = TasksViewModel.CurrentPage as ITasksTableViewPage;
                    if (tableview.TaskContextMenu is not null)
                    {
                        tableview.TaskContextMenu.IsOpen = false;
                    }
                }

                // Pinned is read from Model before the call, so it decides whether to unpin or
                // pin.
                if (Pinned)
                {
                    await _taskService.UnpinTask(Model);
                }
                else
                {
                    await _taskService.PinTask(Model);
                }
                InvalidateAll();
            },
            this, UICommands.TaskPinUnpin);
        ChangeTaskStatusCommand = new(
            async taskViewModel =>
            {
                // The dialog is told whether the response is completed. A chosen status is applied
                // non-silently, and a dismissed dialog returns None, so nothing happens.
                await _domainDialogService.ShowChangeStatusDialog(taskViewModel.StatusId, taskViewModel.Response?.Status == ResponseStatus.COMPLETED, taskViewModel.TaskDefinition)
                    .IfSomeAsync(async newStatus => await ChangeTaskStatus(false, newStatus));
            },
            this, UICommands.ChangeTaskStatus);
        UnassignCommand = new(
            taskViewModel =>
            {
                // Unassigning needs a connection. When offline, a dialog is shown and no
                // confirmation is asked.
                if (!_interopService.GetInternetConnectionState())
                {
                    GetNoInternetDialog(EventBus, GetNoInternetDialogRequest()).ShowDialogEx();
                    return;
                }

                new CustomDialog(EventBus, GetUnassignDialogRequest(taskViewModel.Summary),
                    async buttonKind =>
                    {
                        if (buttonKind is CustomDialogButtonKind.POSITIVE)
                        {
                            // Runs only after the positive button. It uses the view model's
                            // CancellationToken.
                            await UnAssignTask(false, CancellationToken);
                        }
                    }).ShowDialogEx();
            },
            this, UICommands.TaskUnassign);
        ReassignCommand = new(
            taskViewModel =>
            {
                // Same connection check as unassign. The factory gets the definition, the current
                // assignee and the summary, and hands back the chosen assignee id.
                if (!_interopService.GetInternetConnectionState())
                {
                    GetNoInternetDialog(EventBus, GetNoInternetDialogRequest()).ShowDialogEx();
                    return;
                }

                _domainDialogService.ShowReassignDialog(
                            _reassignTaskVMFactory(taskViewModel.TaskDefinition, taskViewModel.AssigneeId, taskViewModel.Summary,
                                async (buttonKind, assigneeId) =>
                                {
                                    if (buttonKind is CustomDialogButtonKind.POSITIVE)
                                    {
                                        await ReassignTask(assigneeId);
                                    }
                                }));
            },
            this, UICommands.TaskReassign);
        // Delegates to the action the task view model supplies. It shares the TaskReassign command
        // id with ReassignCommand.
        ChangeAssigneeCommand = new(taskViewModel => taskViewModel.GetChangeAssigneeAction()(), this, UICommands.TaskReassign);
        ChangeDueDateCommand = new(async taskViewModel =>
        {
            // A dismissed due date dialog gives None and changes nothing.
            await _domainDialogService.ShowChangeDueDateDialog()
                .IfSomeAsync(async newDueDate => { await ChangeTaskDueDate(newDueDate); });
        }, this, UICommands.TaskChangeDue);
        // Starts a non-silent upload. The returned task is not awaited.
        UploadTaskCommand = new(taskViewModel => UploadTask(false), this, UICommands.TaskUpload);
        CancelUploadTaskCommand = new(taskViewModel =>
        {
            // Cancels both the token passed to the task service and the uploader's own work for
            // this Model.
            UploadCTS?.Cancel();
            _taskUploader.Cancel(Model);
        }, this, UICommands.TaskCancelUpload);
        ViewFormCommand = new(async taskViewModel =>
        {
            HideContextMenu();
            await ViewTaskResponse(taskViewModel);
        }, this, UICommands.TaskViewForm);
        FilloutFormCommand = new(async taskViewModel =>
        {
            HideContextMenu();
            // The task is marked read and the DTO refreshed before the editor opens. IsUnread is
            // then raised so the read state is read again from Model.
            await _taskService.MarkTaskAsReaded(Model);
            FormResponseViewModel.TaskDTO = GetTaskDTO(Model, TaskDefinition);
            FormResponseViewModel.EditCommand.Execute(FormResponseViewModel);
            OnPropertyChanged(nameof(IsUnread));
        }, this, UICommands.TaskFilloutForm);
        // The alt variant passes selectionCommand true and has a can-execute check that always
        // allows it.
        MainActionCommand = new(() => GetMainAction()?.Invoke(), this, UICommands.TaskViewForm);
        AltMainActionCommand = new(() => GetMainAction(true)?.Invoke(), this, UICommands.TaskViewForm, Some((Func<bool>)(() => true)));
        MassSelectionActionCommand = new(() => TasksViewModel.PerformMassSelection(this), this, UICommands.TaskSelect, Some((Func<bool>)(() => true)));
    }

    /// <summary>
    /// Closes both the context menu and the action popup on whichever page matches the current view
    /// mode. It relies on the same page-type rule as PinUnpinTaskCommand.
    /// </summary>
    private void HideContextMenu()
    {
        if (TasksViewModel.IsCardView)
        {
            var cardview = TasksViewModel.CurrentPage as ITasksCardViewPage;
            if (cardview.TaskContextMenu is not null)
            {
                cardview.TaskContextMenu.IsOpen = false;
            }

            if (cardview.TaskActionMenuPopup is not null)
            {
                cardview.TaskActionMenuPopup.IsOpen = false;
            }
            return;
        }

        var tableview = TasksViewModel.CurrentPage as ITasksTableViewPage;
        if (tableview.TaskContextMenu is not null)
        {
            tableview.TaskContextMenu.IsOpen = false;
        }

        if (tableview.TaskActionMenuPopup is not null)
        {
            tableview.TaskActionMenuPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// The first matching case wins. Uploading or not selectable gives a no-op, a selected task is
    /// unselected, and an unselected task is selected on the alt path. Otherwise it fills out the
    /// form, views it or changes status, in that order. Example: a selectable, unselected task
    /// whose form response is incomplete opens the form on a normal click but is selected on the
    /// alt click.
    /// </summary>
    private Action GetMainAction(bool selectionCommand = false) => (this, Uploading) switch
    {
        (_, true) => () => { },
        (_, _) when !IsAvailableForSelection => () => { },
        (_, _) when IsSelected => () =>
        {
            IsSelected = false;
            TasksViewModel.BulkActionsViewModel.UnselectTask(this);
        },
        (_, _) when !IsSelected && selectionCommand => () => SelectTaskCommand.Execute(this),
        ({} viewModel, _) when viewModel.FilloutButtonVisible => () => FilloutFormCommand.Execute(this),
        ({} viewModel, _) when viewModel.ViewFormButtonVisible => () => ViewFormCommand.Execute(this),
        ({} viewModel, _) when viewModel.ChangeStatusButtonVisible => () => ChangeTaskStatusCommand.Execute(this),
        _ => () => { }
    };

    /// <summary>
    /// Returns true whenever the service call completes. The definition is invalidated as well as
    /// this view model, and both TaskStatusChanged and TaskModified are published. silentMode only
    /// suppresses the success notification.
    /// </summary>
    public async Task<bool> ChangeTaskStatus(bool silentMode, MyTaskStatus newStatus)
    {
        await _taskService.ChangeTaskStatus(Model, newStatus, silentMode);
        InvalidateAll();
        TaskDefinition.InvalidateAll();
        EventBus.Publish(new TaskStatusChanged(TaskId, TaskDefinitionId));
        EventBus.Publish(new TaskModified(TaskId));
        if (!silentMode)
        {
            PositiveNotification(NotificationTypes.ChangeStatusAppliedSuccessfully);
        }
        return true;
    }

    /// <summary>
    /// A modified task is uploaded silently first, so local edits reach the server before the
    /// assignee changes. If the upload or the reassignment fails, a failure notification is shown
    /// and false is returned without publishing TaskReassigned.
    /// </summary>
    public async Task<bool> ReassignTask(long newAssigneeId)
    {
        if (IsModified)
        {
            if (!await UploadTask(true))
            {
                NegativeNotification(NotificationTypes.TaskReassignFailed);
                return false;
            }
        }

        if (!await _taskService.ReassingTask(Model, newAssigneeId, false, CancellationTokenSource))
        {
            NegativeNotification(NotificationTypes.TaskReassignFailed);
            return false;
        }

        EventBus.Publish(new TaskReassigned(TaskId));

        PositiveNotification(NotificationTypes.TaskReassignCompletedSuccessfully);

        return true;
    }

    public static CustomDialog GetUnassingDialog(IEventBus eventBus, string label, Func<CustomDialogButtonKind, Task> onButtonPressed) => new(eventBus, GetUnassignDialogRequest(label), onButtonPressed);
    /// <summary>
    /// Follows the same upload-first pattern as ReassignTask. silentMode suppresses only the
    /// success notification, and failures are always reported.
    /// </summary>
    public async Task<bool> UnAssignTask(bool silentMode, CancellationToken cancellationToken)
    {
        if (IsModified)
        {
            if (!await UploadTask(true))
            {
                NegativeNotification(NotificationTypes.TaskUnassignFailed);
                return false;
            }
        }

        if (!await _taskService.UnassingTask(Model, silentMode, cancellationToken))
        {
            NegativeNotification(NotificationTypes.TaskUnassignFailed);
            return false;
        }

        EventBus.Publish(new TaskUnassigned(TaskId));

        if (!silentMode)
        {
            PositiveNotification(NotificationTypes.TaskUnassignCompletedSuccessfully);
        }

        return true;
    }

    /// <summary>
    /// The message is the first resource part, the label and the second part, joined by spaces. The
    /// positive button is the unassign button.
    /// </summary>
    private static CustomDialogRequest GetUnassignDialogRequest(string label) => new(ResourceHandler.GetResource<string>("UnassignDialog.Title"),
            $"{ResourceHandler.GetResource<string>("UnassignDialog.ConfirmMessagePart1")} {label} {ResourceHandler.GetResource<string>("UnassignDialog.ConfirmMessagePart2")}",
                [
                    new(CustomDialogButtonKind.POSITIVE, ResourceHandler.GetResource<string>("UnassignDialog.UnassignButtonLabel"), true),
                    new(CustomDialogButtonKind.NEGATIVE, ResourceHandler.GetResource<string>("UnassignDialog.CancelButtonLabel"), false)
                ]);

    /// <summary>
    /// Always non-silent. Sorting is updated after the change because DueDate is one of the values
    /// the views display.
    /// </summary>
    public async Task<bool> ChangeTaskDueDate(DateTime newDueDate)
    {
        await _taskService.ChangeTaskDueDate(Model, newDueDate, false, CancellationToken);
        InvalidateAll();
        TasksViewModel.UpdateSortingOnViews();
        EventBus.Publish(new TaskModified(Model.TaskId));
        PositiveNotification(NotificationTypes.ChangeDueDateAppliedSuccessfully);
        return true;
    }

    /// <summary>
    /// Sets Uploading before the service call, and progress updates feed UploadProgress. The
    /// completion callback clears Uploading, publishes TaskModified, then updates sorting on the UI
    /// thread. During a sync it stops there, and a silent upload also shows no notification and
    /// tracks no analytics. Otherwise success wins over cancellation. For example, status false
    /// with cancellation requested gives TaskUploadCancelled and SyncState.Canceled.
    /// </summary>
    public Task<bool> UploadTask(bool silentMode)
    {
        var startTime = DateTime.Now;
        UploadCTS = new CancellationTokenSource();
        Uploading = true;
        return _taskService.UploadTask(Model,
            a => UploadProgress = a, (_, status) =>
            {
                Uploading = false;
                EventBus.Publish(new TaskModified(Model.TaskId));
                UIInvoke(() =>
                {
                    TasksViewModel.UpdateSortingOnViews();
                    if (_syncService.IsSyncInProgress)
                    { return; }

                    if (!silentMode)
                    {
                        if (!status && !UploadCTS.IsCancellationRequested)
                        {
                            NegativeNotification(NotificationTypes.TaskUploadFailed);
                        }
                        else if (!status && UploadCTS.IsCancellationRequested)
                        {
                            NegativeNotification(NotificationTypes.TaskUploadCancelled);
                        }
                        else
                        {
                            PositiveNotification(NotificationTypes.TaskSuccessfullyUploaded);
                        }

                        // The elapsed time runs from the start of UploadTask to this UI-thread
                        // callback, not only the network transfer.
                        var diff = DateTime.Now - startTime;
                        _analyticsService.TrackSyncEvent(new SyncInfo(SyncType.UploadOnly, SyncSubType.SingleUpload,
                            status ?
                                SyncState.Succeeded :
                                UploadCTS.IsCancellationRequested ?
                                    SyncState.Canceled :
                                    SyncState.Failed, diff));
                    }
                });
            }, UploadCTS);
    }

    public long AssignDate => Model.AssignDate;

    /// <summary>
    /// Empty when AssignDate is 0 or less. The attribute marks it as not searchable.
    /// </summary>
    [Searchable(false)]
    public string AssignDateAsString => AssignDate > 0 ? (string)_longToShortDateConverter
            .Convert(AssignDate, typeof(string), null, null) : string.Empty;

    /// <summary>
    /// Inactive when the definition is inactive or loading, or when it has a form but the response
    /// or its view model is missing.
    /// </summary>
    public bool IsInactive => (TaskDefinition.IsInactive || TaskDefinition.Loading) || (TaskDefinition.HasAttachedForm && (Response is null || FormResponseViewModel is null));

    public bool IsActionMenuEnabled => !IsNotAvailableVisible && !IsInactive;

    public int UploadProgress
    {
        get => _uploadProgress;
        set
        {
            _uploadProgress = value;
            OnPropertyChanged(nameof(UploadProgress));
        }
    }

    /// <summary>
    /// During a sync the whole set is ignored. TaskUnSelected is published only on a change from
    /// true to false, before the field changes. The bulk actions view model is told on every set,
    /// even when the value is unchanged.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_syncService.IsSyncInProgress)
                return;
            if (_isSelected && !value)
            {
                EventBus.Publish(new TaskUnSelected(TaskId));
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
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

    public bool IsAvailableForSelection => TasksViewModel.BulkActionsViewModel.IsTaskAvailableForSelection(this);

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            _isHighlighted = value;
            OnPropertyChanged(nameof(IsHighlighted));
        }
    }

    /// <summary>
    /// Also raises UploadButtonVisible, which depends on Uploading.
    /// </summary>
    public bool Uploading
    {
        get => _uploading;
        set
        {
            _uploading = value;
            OnPropertyChanged(nameof(Uploading));
            OnPropertyChanged(nameof(UploadButtonVisible));
        }
    }

    /// <summary>
    /// The empty property name tells WPF bindings that every property may have changed.
    /// </summary>
    public MyTask Model
    {
        get => _model;
        set
        {
            _model = value;
            OnPropertyChanged(string.Empty);
        }
    }

    [Searchable(true)]
    public string Assignee
    {
        get => _assigneeFormatted;
        set
        {
            _assigneeFormatted = value;
            OnPropertyChanged(nameof(Assignee));
        }
    }

    [Searchable(false)]
    public string Summary => Model.Summary;

    [Searchable(false)]
    public string Description => Model.Description;

    public long DueDate => Model.DueDate;

    [Searchable(false)]
    public string DueDateAsString => DueDate > 0 ? (string)_longToShortDateConverter
            .Convert(DueDate, typeof(string), null, null) : string.Empty;

    public long RawDueDate => Model.DueDate;

    public bool IsDueDateEmpty => RawDueDate == 0;

    public bool IsClosed => TaskDefinition.Statuses[Model.StatusId].Closed;

    public long Updated => Model.Updated;

    /// <summary>
    /// The cast calls the ITaskViewModel implementation of GetIsOverdue.
    /// </summary>
    public bool IsOverdue => ((ITaskViewModel)this).GetIsOverdue();

    public bool HighlightOverdue => IsOverdue && !IsClosed;

    /// <summary>
    /// A ViewDate of 0 means the task was never viewed. ReadUnread is the inverse.
    /// </summary>
    public bool IsUnread => Model.ViewDate == 0;

    public long TaskDefinitionId => Model.TaskDefinitionId;

    [Searchable(false)]
    public string Status => TaskDefinition.Statuses[Model.StatusId].Title;
    public bool Uploaded => !Model.IsModified;
    public UploadStatus UploadStatus => Model.UploadStatus;
    public bool ReadUnread => Model.ViewDate > 0;
    public string IsUploaded => Uploaded ? ResourceHandler.GetResource<string>("Tasks.CardView.UploadedStatusYesLabel") : ResourceHandler.GetResource<string>("Tasks.CardView.UploadedStatusNoLabel");
    public bool Pinned => Model.Pinned;
    public bool IsModified => Model.IsModified;
    /// <summary>
    /// Shown for a modified task only while no upload runs and the last upload did not fail.
    /// Missing sync settings count as allowing single uploads.
    /// </summary>
    public bool UploadButtonVisible => IsModified && _userService.SyncSettings.Match(a => a.AllowUploadSingleResponse, () => true) && !Uploading && !IsUploadFailed;
    public string TaskDefinitionName => TaskDefinition.Title;
    /// <summary>
    /// Requires a form, an offline response id and a response that is not completed on an open
    /// task.
    /// </summary>
    public bool FilloutButtonVisible => TaskDefinition.Model.FormId > 0 && !string.IsNullOrEmpty(Model.ResponseOfflineId) && Response is not null && Response.Status != ResponseStatus.COMPLETED && !IsClosed;
    /// <summary>
    /// Also requires ViewFormButtonVisible, and either an open task or a definition that allows
    /// modifying closed tasks.
    /// </summary>
    public bool EditFormVisible => TaskDefinition.Model.FormId > 0 && !string.IsNullOrEmpty(Model.ResponseOfflineId) && Response is not null && ViewFormButtonVisible && (!IsClosed || TaskDefinition.Model.ModifyClosedTask);
    /// <summary>
    /// Shown when a response exists but fill-out is not offered, so this and FilloutButtonVisible
    /// are never both true.
    /// </summary>
    public bool ViewFormButtonVisible => TaskDefinition.Model.FormId > 0 && !string.IsNullOrEmpty(Model.ResponseOfflineId) && Response is not null && !FilloutButtonVisible;
    /// <summary>
    /// Only definitions without a form get a change status button.
    /// </summary>
    public bool ChangeStatusButtonVisible => TaskDefinition.Model.FormId == 0;
    /// <summary>
    /// Enabled when there is no form or no status question, and the task is open or closed tasks
    /// may be modified.
    /// </summary>
    public bool ChangeStatusButtonEnabled =>
        (TaskDefinition.Model.FormId == 0
            || !TaskDefinition.Model.StatusQuestionId.HasValue)
                && (TaskDefinition.Model.ModifyClosedTask || !TaskDefinition.Statuses[Model.StatusId].Closed);

    /// <summary>
    /// Missing sync settings hide pinning, unlike uploads, which default to allowed.
    /// </summary>
    public bool PinButtonVisible => _userService.SyncSettings.Match(a => a.AllowPin, () => false);
    public bool PinnedButtonVisible => PinButtonVisible && Pinned;
    public bool UnPinnedButtonVisible => PinButtonVisible && !Pinned;
    public bool ChangeDueDateButtonVisible => TaskDefinition.Model.EditDueDate && (TaskDefinition.Model.ModifyClosedTask || !TaskDefinition.Statuses[Model.StatusId].Closed);
    public bool UnassignVisible => TaskDefinition.Model.Unassign && (TaskDefinition.Model.ModifyClosedTask || !IsClosed);
    public bool ReassignVisible => TaskDefinition.Model.Assign && (TaskDefinition.Model.ModifyClosedTask || !IsClosed);
    public bool HistorySelected { get => false; set { } }
    public long Id => Model.Id;
    /// <summary>
    /// Uses the server TaskId once it is positive, otherwise the offline response id.
    /// </summary>
    public string UniqueId => Model.TaskId > 0 ? Model.TaskId.ToString() : Model.ResponseOfflineId;
    public long TaskId => Model.TaskId;
    public long StatusId => Model.StatusId;
    public long AssigneeId => Model.AssigneeId;
    public string ResponseOfflineId => Model.ResponseOfflineId;
    public bool ChangeDueDateButtonEnabled => true;
    public bool ReassignButtonEnabled => true;
    public bool UnassignButtonEnabled => true;
    public bool ViewFormButtonEnabled => true;
    public bool IsManaged => false;
    public bool IsUnassigned => false;
    public bool AssignToMeVisible => false;
    /// <summary>
    /// Requires the task to be selectable, no bulk selection in progress, and at least one action
    /// to be visible.
    /// </summary>
    public bool TaskActionMenuVisible => TasksViewModel.BulkActionsViewModel.IsTaskAvailableForSelection(this) && !TasksViewModel.BulkActionsViewModel.SelectionInProgress && (ChangeDueDateButtonVisible || ChangeStatusButtonVisible || PinButtonVisible || ReassignVisible || UnassignVisible || ViewFormButtonVisible || FilloutButtonVisible || EditFormVisible);
    public bool ChangeAssigneeButtonVisible => ReassignVisible || UnassignVisible;
    /// <summary>
    /// True for a custom property match when no general property matched, or for a non-empty assign
    /// date or description match.
    /// </summary>
    public bool IsCustomPropertyFound => (!IsGeneralPropertyFound && FirstFoundCustomProperty is not null) || (FoundProperties.ContainsKey("AssignDateAsString") && !string.IsNullOrEmpty(FoundProperties["AssignDateAsString"])) || (FoundProperties.ContainsKey("Description") && !string.IsNullOrEmpty(FoundProperties["Description"]));
    public string FoundCustomPropertyText => this.GetFoundText();
    public bool IsHiddenPropertyFound => HiddenPropertyFound();
    public string FoundHiddenCustomPropertyText => this.GetFoundText();

    /// <summary>
    /// Asks the list to filter this task with its current filter set. A task that does not pass the
    /// filter is filtered out.
    /// </summary>
    public bool IsFilteredOut => !TasksViewModel.FilterTask(TasksViewModel.FilterSet, this, true);
    public bool TaskHistoryEnabled => false;
    public bool NoInternetConnection => false;
    public bool AssignToMeEnabled => false;
    public bool TaskHistoryLoadInProgress => false;
    public long Creator => Model.Creator;
    public bool IsNotAvailableVisible => TaskDefinition.IsNotAvailableVisible;

    public bool IsNotSyncedProperlyVisible => TaskDefinition.IsNotSyncedProperlyVisible;

    public bool IsUptodateVisible => TaskDefinition.IsUptodateVisible;

    /// <summary>
    /// Failures count only when single uploads are allowed. Missing settings count as allowed.
    /// </summary>
    public bool IsUploadFailed => UploadStatus is UploadStatus.Failed && _userService.SyncSettings.Match(a => a.AllowUploadSingleResponse, () => true);

    public bool CommandInProgress
    {
        get => _commandInProgress;
        set
        {
            _commandInProgress = value;
            OnPropertyChanged(nameof(CommandInProgress));
        }
    }

    /// <summary>
    /// Closed tasks use their own gradient colours for search highlighting.
    /// </summary>
    public Color ContextSearchGradientStop1Color => IsClosed ? ResourceHandler.GetResource<Color>("ContextSearchGradientStop1ClosedTaskColor") : ResourceHandler.GetResource<Color>("ContextSearchGradientStop1Color");

    public Color ContextSearchGradientStop2Color => IsClosed ? ResourceHandler.GetResource<Color>("ContextSearchGradientStop2ClosedTaskColor") : ResourceHandler.GetResource<Color>("ContextSearchGradientStop2Color");
    public bool ShowDueDate => TaskDefinition.Model.RequireDueDate && !IsDueDateEmpty;
    public string CreatedBy => Model.CreatedBy;
    public bool HaveDescription => !String.IsNullOrWhiteSpace(Description);
    public bool TabsPanelVisible => false;

    /// <summary>
    /// Fills FoundProperties through the dictionary overload, then clears both first-found markers
    /// so a new search starts fresh.
    /// </summary>
    public void InitSearchablePropertiesDictionary()
    {
        InitSearchablePropertiesDictionary(FoundProperties);
        FirstFoundCustomProperty = null;
        FirstFoundHiddenCustomProperty = null;
    }

    /// <summary>
    /// Assign date matches win, then description matches, then the value of the first found custom
    /// property. It expects FoundProperties to hold both keys, because the indexer is used without
    /// ContainsKey. A description match sets both first-found markers, while an assign date match
    /// sets only one.
    /// </summary>
    private string GetFoundText()
    {
        var result = string.Empty;
        if (SearchPhrase is not null)
        {
            if (!string.IsNullOrEmpty(FoundProperties["AssignDateAsString"]))
            {
                result = GetFoundText(AssignDateAsString, SearchPhrase);
                FirstFoundCustomProperty = new CustomPropertyViewModel
                {
                    Label = GetResource("ContextSearch.AssigneeOn")
                };
                OnPropertyChanged(nameof(FirstFoundCustomProperty));
                return result;
            }
            else if (!string.IsNullOrEmpty(FoundProperties["Description"]))
            {
                result = GetFoundText(Description, SearchPhrase);
                FirstFoundCustomProperty = new CustomPropertyViewModel
                {
                    Label = GetResource("ContextSearch.DescriptionLabel")
                };
                FirstFoundHiddenCustomProperty = new CustomPropertyViewModel
                {
                    Label = GetResource("ContextSearch.DescriptionLabel")
                };
                OnPropertyChanged(nameof(FirstFoundCustomProperty));
                OnPropertyChanged(nameof(FirstFoundHiddenCustomProperty));
                return result;
            }
            else if (FirstFoundCustomProperty is not null && FirstFoundCustomProperty.Value is not null)
            {
                result = GetFoundText(FirstFoundCustomProperty.Value, SearchPhrase) ?? "";
            }
        }

        return result;
    }

    /// <summary>
    /// The phrase is searched case-insensitively in the diacritic-free text. It returns null when
    /// absent, the stripped text when everything matches, and the phrase alone when it takes 76 or
    /// more of the 80 default characters. Otherwise half of the remaining budget goes to each side.
    /// A 10-character phrase leaves 35 per side.
    /// </summary>
    public static string GetFoundText(string text, string searchPhrase, int maxFoundDisplayedChars = 80)
    {
        var searchPhrasePosition = text.WithoutDiacritics.IndexOf(searchPhrase, 0, StringComparison.InvariantCultureIgnoreCase);

        if (searchPhrasePosition < 0)
        {
            return null;
        }

        if (text.WithoutDiacritics.Equals(searchPhrase, StringComparison.InvariantCultureIgnoreCase))
        {
            return text.WithoutDiacritics;
        }

        if (searchPhrase.Length >= maxFoundDisplayedChars - 4)
        {
            return searchPhrase;
        }

        var maxCharsFoundInOneDirection = (maxFoundDisplayedChars - searchPhrase.Length) / 2;

        if (maxCharsFoundInOneDirection < 0)
        {
            maxCharsFoundInOneDirection = 0;
        }

        // The position was found in the stripped text but slices the original text, so this relies
        // on WithoutDiacritics keeping each character's position.
        var textLeft = text[..searchPhrasePosition];
        var textRight = text[(searchPhrasePosition + searchPhrase.Length)..].Right(maxCharsFoundInOneDirection);

        var textLeftShorter = textLeft.Left(maxCharsFoundInOneDirection);
        var textRightShorter = textRight.Right(maxCharsFoundInOneDirection);

        var overflowFromLeft = maxCharsFoundInOneDirection - textLeftShorter.Length;
        var overflowFromRight = maxCharsFoundInOneDirection - textRightShorter.Length;

        if (overflowFromRight > 0 && overflowFromLeft > overflowFromRight)
        {
            textRightShorter = textRight.Right(maxCharsFoundInOneDirection + overflowFromLeft);
        }

        if (overflowFromLeft > 0 && overflowFromRight > overflowFromLeft)
        {
            textLeftShorter = textLeft.Left(maxCharsFoundInOneDirection + overflowFromRight);
        }

        // An ellipsis is added on a side only when that side was actually shortened.
        if (textLeft.Length > textLeftShorter.Length)
        {
            textLeftShorter = "..." + textLeftShorter;
        }

        if (textRight.Length > textRightShorter.Length)
        {
            textRightShorter = textRightShorter + "...";
        }

        // The match is copied from the original text, so its original casing and diacritics are
        // shown.
        return textLeftShorter + text.Substring(searchPhrasePosition, searchPhrase.Length) + textRightShorter;
    }

    /// <summary>
    /// False when a general property other than Description matched. For the all-tasks definition,
    /// a first found custom property counts. Otherwise only a first found hidden property counts,
    /// and a description match counts in both cases.
    /// </summary>
    private bool HiddenPropertyFound()
    {
        if (IsGeneralPropertyFound && FoundProperties.Any(a => a.Key != "Description" && !string.IsNullOrEmpty(a.Value)))
        {
            return false;
        }
        else if (TasksViewModel.SelectedTaskDefinition.IsAllTasksTD)
        {
            if (!IsGeneralPropertyFound && FirstFoundCustomProperty is not null)
                return true;
            else if (FoundProperties.ContainsKey("Description") && !string.IsNullOrEmpty(FoundProperties["Description"]))
                return true;
            else
                return false;
        }
        else
        {
            if (!IsGeneralPropertyFound && FirstFoundHiddenCustomProperty is not null)
                return true;
            else if (FoundProperties.ContainsKey("Description") && !string.IsNullOrEmpty(FoundProperties["Description"]))
                return true;
            else
                return false;
        }
    }

    /// <summary>
    /// Marks the task read and refreshes the DTO before the viewer opens. IsUnread is then raised
    /// so bindings pick up the new read state.
    /// </summary>
    public async Task ViewTaskResponse(ITaskViewModel taskVM)
    {
        await _taskService.MarkTaskAsReaded(Model);
        FormResponseViewModel.TaskDTO = GetTaskDTO(Model, TaskDefinition);
        FormResponseViewModel.ViewCommand.Execute(FormResponseViewModel);
        OnPropertyChanged(nameof(IsUnread));
    }

    /// <summary>
    /// There is no history to load, so it completes at once.
    /// </summary>
    public Task LoadTaskHistory() => Task.CompletedTask;
}
