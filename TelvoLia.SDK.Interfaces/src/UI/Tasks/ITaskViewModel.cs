/*
 * Defines the view model for one task as shown in task lists and detail views. It carries
 * identifiers, assignment, status and due date values, custom property and search-match state, and
 * many flags that decide which buttons are visible or enabled. User actions are exposed as
 * ICommand properties, while upload, unassign, reassign, status change and due date change are
 * async methods that report success as a bool. Each task links back to its owning list through
 * TasksViewModel. The one method with a body, GetIsOverdue, works out overdue state from DueDate
 * and IsClosed alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITaskViewModel : IViewModelBase, IUploadable
{
    long Id { get; }
    string UniqueId { get; }
    long TaskId { get; }
    long StatusId { get; }
    long AssigneeId { get; }
    long AssignDate { get; }
    string AssignDateAsString { get; }
    string ResponseOfflineId { get; }
    string Assignee { get; }
    long Creator { get; }
    string CreatedBy { get; }
    bool HaveDescription { get; }
    bool IsManaged { get; }
    bool TabsPanelVisible { get; }
    bool IsHighlighted { get; }
    bool TaskActionMenuVisible { get; }
    bool ChangeAssigneeButtonVisible { get; }
    bool ChangeDueDateButtonVisible { get; }
    bool ChangeDueDateButtonEnabled { get; }
    bool ChangeStatusButtonEnabled { get; }
    bool ChangeStatusButtonVisible { get; }
    bool ReassignButtonEnabled { get; }
    bool UnassignButtonEnabled { get; }
    ICustomPropertyViewModel[] CustomPropertiesViewModels { get; }
    ICustomPropertyViewModel[] CustomPropertiesViewModelsDetailsView { get; }
    ICustomPropertyViewModel[] CustomPropertiesViewModelsFiltered { get; }
    bool TaskHistoryEnabled { get; }
    bool TaskHistoryLoadInProgress { get; }
    bool NoInternetConnection { get; }
    IEnumerable<ITaskHistoryItemViewModel> History { get; }
    IEnumerable<ITaskHistoryItemViewModel> DisplayedHistory { get; }
    ICommand ToggleTaskHistoryList { get; }
    /// <summary>
    /// GetIsOverdue reads this value as DateTime ticks and treats 0 as no due date.
    /// </summary>
    long DueDate { get; }
    string DueDateAsString { get; }
    bool FilloutButtonVisible { get; }
    bool EditFormVisible { get; }
    IResponseViewModel FormResponseViewModel { get; }
    bool IsClosed { get; }
    bool IsInactive { get; }
    bool IsActionMenuEnabled { get; }
    bool IsModified { get; }
    bool IsOverdue { get; }
    bool HighlightOverdue { get; }
    /// <summary>
    /// Writable: ITasksViewModel.PerformMassSelection clears it directly when trimming a range
    /// selection, but selects tasks through SelectTaskCommand instead.
    /// </summary>
    bool IsSelected { get; set; }
    bool IsAvailableForSelection { get; }
    bool IsUnread { get; }
    bool IsUnassigned { get; }
    string IsUploaded { get; }
    bool PinButtonVisible { get; }
    bool Pinned { get; }
    bool PinnedButtonVisible { get; }
    long RawDueDate { get; }
    bool ReadUnread { get; }
    bool ReassignVisible { get; }
    bool AssignToMeVisible { get; }
    bool AssignToMeEnabled { get; }
    bool HistorySelected { get; set; }
    FormResponse Response { get; set; }
    string Status { get; }
    string Summary { get; }
    string Description { get; }
    ITaskDefinitionViewModel TaskDefinition { get; }
    long TaskDefinitionId { get; }
    string TaskDefinitionName { get; }
    /// <summary>
    /// Back-reference to the list view model that holds this task.
    /// </summary>
    ITasksViewModel TasksViewModel { get; }
    bool UnassignVisible { get; }
    bool UnPinnedButtonVisible { get; }
    bool UploadButtonVisible { get; }
    CancellationTokenSource UploadCTS { get; set; }
    bool ViewFormButtonVisible { get; }
    bool ViewFormButtonEnabled { get; }
    bool IsDueDateEmpty { get; }
    bool ShowDueDate { get; }
    bool IsNotAvailableVisible { get; }
    bool IsNotSyncedProperlyVisible { get; }
    bool IsUptodateVisible { get; }
    bool CommandInProgress { get; }
    long Updated { get; }
    IDictionary<string, string> FoundProperties { get; }
    ICustomPropertyViewModel FirstFoundCustomProperty { get; set; }
    List<ICustomPropertyViewModel> FoundCustomProperties { get; }
    string SearchPhrase { get; set; }
    bool IsGeneralPropertyFound { get; set; }
    string FoundCustomPropertyText { get; }
    bool IsCustomPropertyFound { get; }
    System.Windows.Media.Color ContextSearchGradientStop1Color { get; }
    System.Windows.Media.Color ContextSearchGradientStop2Color { get; }
    bool StatusChangeRequested { get; set; }
    bool IsFilteredOut { get; }

    /// <summary>
    /// Takes the task whose response is shown as an argument instead of relying on this instance.
    /// </summary>
    Task ViewTaskResponse(ITaskViewModel taskVM);

    ICustomPropertyViewModel FirstFoundHiddenCustomProperty { get; set; }
    bool IsHiddenPropertyFound { get; }
    string FoundHiddenCustomPropertyText { get; }
    bool IsEditAllowed();
    Task<bool> ChangeTaskDueDate(DateTime newDueDate);
    void SetCustomProperties(IEnumerable<MyTaskPropertyValue> taskPropertyValues);
    Task<bool> UploadTask(bool silentMode);
    void InitSearchablePropertiesDictionary();

    /// <summary>
    /// Overdue needs a nonzero due date, an open task, and a due calendar day on or before today.
    /// The time of day is ignored, so a task due later today already counts. The ticks are paired
    /// with the current local offset before Date is taken. Example: a task due today at 17:00,
    /// checked at 09:00 and not closed, gives true; one due tomorrow gives false; DueDate 0 always
    /// gives false.
    /// </summary>
    public bool GetIsOverdue() =>
        DueDate != 0
        && !IsClosed
        && new DateTimeOffset(
                DueDate,
                DateTimeOffset.Now.Offset).Date
            <=
            DateTimeOffset.Now.Date;

    ICommand MainActionCommand { get; }
    ICommand AltMainActionCommand { get; }
    ICommand MassSelectionActionCommand { get; }
    /// <summary>
    /// PerformMassSelection executes this with the task itself as the parameter, once for each
    /// unselected task inside the range it selects.
    /// </summary>
    ICommand SelectTaskCommand { get; }
    ICommand OpenTaskDetailsCommand { get; }
    ICommand PinUnpinTaskCommand { get; }
    ICommand ChangeTaskStatusCommand { get; }
    ICommand UnassignCommand { get; }
    ICommand ReassignCommand { get; }
    ICommand AssignToMeCommand { get; }
    ICommand ChangeAssigneeCommand { get; }
    ICommand ChangeDueDateCommand { get; }
    ICommand UploadTaskCommand { get; }
    ICommand CancelUploadTaskCommand { get; }
    ICommand ViewFormCommand { get; }
    ICommand FilloutFormCommand { get; }
    ICommand DetailsTabSelectionChangedCommand { get; }
    /// <summary>
    /// Option rather than null: None means no callback is set for a requested status change.
    /// </summary>
    Option<Action<ITaskViewModel>> PostStatusChangeRequestedAction { get; set; }
    /// <summary>
    /// Unlike the other task operations, this one also takes a cancellation token.
    /// </summary>
    Task<bool> UnAssignTask(bool silentMode, CancellationToken cancellationToken);
    Task<bool> ReassignTask(long newAssigneeId);
    Task<bool> ChangeTaskStatus(bool silentMode, MyTaskStatus newStatus);
    Task LoadTaskHistory();
}
