/*
 * Builds the start items for forms and task definitions, and starts a new task from a task
 * definition. Each item reads its title, enabled state and disabled message through closures, so
 * they follow the current state of the underlying view model. Starting a form adds a response,
 * then selects that form and navigates to the forms page. Starting a task creates a local task,
 * binds a task view model to a new response and opens that response. Closing the response expands
 * the tasks section and asks for the task to be highlighted.
 */
using System;
using System.Linq;
using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using TelvoLia.SDK.UI.Voting;

namespace TelvoLia.SDK.UI.ViewModels;


public partial class RootViewModel : ViewModelBase, IRootViewModel
{
    #region Form start items

    /// <summary>
    /// The enabled flag is the inverse of the form's inactive flag, and the disabled message is
    /// built from that same flag.
    /// </summary>
    private StartFormItemViewModel CreateFormStartItem(IFormViewModel formVM, Option<IViewModelBase> selection)
    {
        return new StartFormItemViewModel(EventBus,
            formVM.Model.FormId,
            () => formVM.Title,
            () => true,
            () => !formVM.IsInactive,
            () => GetDisabledStartFormItemMessage(formVM.IsInactive),
            () => UIInvoke(() =>
            {
                // This callback runs with the added response; it selects this form and then
                // navigates to the forms page, passing an action that expands the forms section.
                formVM.AddResponse(formVM, Some<Action<IResponseViewModel>>(responseVM =>
                {
                    FormsViewModel.SelectedForm = Some(formVM);

                    this.UIInvoke(() =>
                    {
                        NavigateTo<IFormsPage>(Some<Action>(() => this.FormsExpanded = true), true);
                    });
                }));
            }))
        {
            // IsSelected is fixed when the item is built: true only when the current selection is
            // this same form view model, false for any other type or no selection.
            IsSelected = selection.Match(
                (IViewModelBase selectedItem) => selectedItem switch
                {
                    IFormViewModel selectedFormVM => formVM == selectedFormVM,
                    _ => false
                },
                () => false
            )
        };
    }

    #endregion

    #region Task definition start items

    private StartFormItemViewModel CreateTaskDefinitionStartItem(ITaskDefinitionViewModel tdVM, Option<IViewModelBase> selection)
    {
        return new StartFormItemViewModel(EventBus,
            tdVM.TaskDefinitionId,
            () => tdVM.Title,
            () => false,
            () => GetTDState(tdVM),
            () => GetDisabledStartFormItemMessage(!GetTDState(tdVM)),
            () => StartNewTask(tdVM))
        {
            IsSelected = selection.Match(
                (IViewModelBase selectedItem) => selectedItem switch
                {
                    ITaskDefinitionViewModel selectedTdVM => tdVM == selectedTdVM,
                    _ => false
                },
                () => false
            )
        };
    }

    private void StartNewTask(ITaskDefinitionViewModel tdVM)
    {
        // A single timestamp feeds every date field, so Created, Updated, AssignDate and ViewDate
        // all match.
        DateTime now = DateTime.Now;
        // With ResponseId set to -1, this offline id is what ties the task to the response created
        // below.
        string responseOfflineId = Guid.NewGuid().ToString();

        // Prefer the default status, then the first one that is not closed
        MyTaskStatus status = tdVM.Statuses.Values.Find(a => a.IsDefault).Match(
            defautStatus => defautStatus,
            () => tdVM.Statuses.Values.Find(a => !a.Closed).Match(
                firstNotClosedStatus => firstNotClosedStatus,
                () => tdVM.Statuses.Values.First()));

        (long assigneeId, long creatorId) = this._userService.SyncSettings.Match(
            a => (a.ContactId, a.UserId),
            () => (0L, 0L));

        MyTask task = new MyTask
        {
            AssigneeId = assigneeId,
            AssignDate = now.Ticks,
            Created = now.Ticks,
            CreatedBy = this.Username,
            Creator = creatorId,
            IsModified = true,
            ResponseId = -1,
            ResponseOfflineId = responseOfflineId,
            StatusId = status.StatusId,
            Summary = tdVM.Model.DefaultTaskSummary,
            Description = tdVM.Model.DefaultTaskDescription,
            TaskDefinitionId = tdVM.TaskDefinitionId,
            UploadStatus = UploadStatus.No,
            ViewDate = now.Ticks,
            Updated = now.Ticks
        };

        // For example, ActiveForDays = 7 gives a due date exactly seven days after now.
        if (tdVM.Model.RequireDueDate)
        {
            task.DueDate = now.AddDays(tdVM.Model.ActiveForDays).Ticks;
        }

        VotingTaskDTO taskDTO = MyTaskViewModel.GetTaskDTO(task, tdVM);
        (IResponseViewModel responseVM, string query) = tdVM.FormViewModel.GetResponseAndQuery(tdVM.FormViewModel, responseOfflineId, taskDTO);

        // The new task starts with no property values.
        ITaskViewModel taskVM = this._taskFactory.Invoke(task, tdVM, System.Array.Empty<MyTaskPropertyValue>(), this.Username, responseVM.Model);
        // Binding must happen before the response opens, so events raised while editing reach the
        // tasks view model.
        this.TasksViewModel.BindTaskViewModelEvents(taskVM);

        responseVM.TaskViewModel = taskVM;
        // When the response closes, the tasks section expands, this definition is selected and the
        // new task is highlighted by its Id.
        responseVM.OnResponseClosedAction = Some<Action<IResponseViewModel>>(_ =>
        {
            this.UIInvoke(() =>
            {
                this.TasksExpanded = true;
                this.SelectedTaskDefinition = tdVM;
                this.EventBus.Publish(new TaskHighlightingRequested(task.Id));
            });
        });

        // Navigation uses the same query and DTO built above for this response.
        this.UIInvoke(() => tdVM.FormViewModel.NavigateToNewResponse(responseVM, query, taskDTO));
    }

    #endregion
}
