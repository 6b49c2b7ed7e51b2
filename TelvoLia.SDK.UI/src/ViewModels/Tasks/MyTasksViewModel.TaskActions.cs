/*
 * Task actions of the my-tasks view model, mostly delegated to the task, form and dialog services.
 * Each action turns the task view model into a service model with GetTaskModel before calling the
 * service. Reassigning is the only action that publishes an event on the event bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanguageExt.SomeHelp;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Extensions;
using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DataModels;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        public async Task ReassignTask(
            ITaskViewModel task,
            long newAssigneeId)
        {
            // Unsaved edits are uploaded first. If that upload reports failure, the reassignment
            // is never sent to the service.
            if (task.IsModified)
            {
                var changesSaved = await task.UploadTask(true);

                if (!changesSaved)
                {
                    throw new Exception("Task reassign failed at pre-upload stage");
                }
            }

            // This passes the view model's shared CancellationTokenSource, so cancelling that
            // source can also stop the reassignment.
            var isReassigned = await _taskService.ReassingTask(GetTaskModel(task), newAssigneeId, true, CancellationTokenSource);

            if (!isReassigned)
            {
                throw new Exception("Task reassign failed");
            }

            // The event is only reached after both the optional upload and the reassignment have
            // succeeded.
            this.EventBus.Publish(new TaskReassigned(task.TaskId));
        }

        public async Task<Option<DateTime>> ChangeTaskDueDate(IEnumerable<ITaskViewModel> tasks)
        {
            // The dialog is shown only when at least one task is given. An empty sequence returns
            // None without any user prompt.
            var firstTask = tasks.HeadOrNone();
            return firstTask.Match(
                firstTask => _domainDialogService.ShowChangeDueDateDialog(),
                () => None);
        }

        public async Task ChangeTaskStatus(ITaskViewModel task, MyTaskStatus newStatus)
        {
            await task.ChangeTaskStatus(true, newStatus);
        }

        public async Task PinTasks(ITaskViewModel task)
        {
            await _taskService.PinTask(GetTaskModel(task));
        }

        public async Task UnpinTasks(ITaskViewModel task)
        {
            await _taskService.UnpinTask(GetTaskModel(task));
        }

        public async Task UploadTask(ITaskViewModel task, CancellationToken cancellationToken)
        {
            // Both progress callbacks are no-ops. The new linked source follows the caller's
            // token, so cancelling that token cancels the upload.
            await _taskService.UploadTask(
                GetTaskModel(task),
                _ => { },
                (_, _) => { },
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        private async Task<IFormViewModel> GetFormViewModel(TaskDefinition taskDefinition)
        {
            var form =
                await _formsService.GetForm(taskDefinition.FormId);

            // MatchUnsafe is used here because the None branch yields null, which Match would not
            // allow. Callers get null when no form exists for the FormId.
            return form.MatchUnsafe(
                a => _viewModelService.GetFormViewModel(a, false, false),
                () => null
                );
        }
    }
}
