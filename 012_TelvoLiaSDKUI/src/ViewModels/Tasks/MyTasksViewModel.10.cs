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
using TelvoLia.SDK.UI.Constants;
using TelvoLia.SDK.UI.Dialogs;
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
            if (task.IsModified)
            {
                // Pending edits are uploaded first so the reassignment carries the latest changes;
                // if that upload fails, the reassignment is never attempted.
                var changesSaved = await task.UploadTask(true);

                if (!changesSaved)
                {
                    throw new Exception("Task reassign failed at pre-upload stage");
                }
            }

            // Both _taskService and _tasksService are used in this class; reassign, pin, unpin and
            // upload go through _taskService.
            var isReassigned = await _taskService.ReassingTask(GetTaskModel(task), newAssigneeId, true, CancellationTokenSource);

            if (!isReassigned)
            {
                throw new Exception("Task reassign failed");
            }

            // The event is published only after the service reports success; any failure above
            // throws before this point.
            this.EventBus.Publish(new TaskReassigned(task.TaskId));
        }

        public async Task<Option<DateTime>> ChangeTaskDueDate(IEnumerable<ITaskViewModel> tasks)
        {
            // Only the first task drives the dialog; an empty sequence returns None without
            // showing it.
            var firstTask = tasks.HeadOrNone();
            return firstTask.Match(
                firstTask => _domainDialogService.ShowChangeDueDateDialog(),
                () => None);
        }

        public async Task<Option<MyTaskStatus>> ChangeTaskStatus(IEnumerable<ITaskViewModel> tasks)
        {
            var firstTask = tasks.HeadOrNone();

            return firstTask.Match(
               firstTask =>
               {
                   var statuses = new List<MyTaskStatus>();
                   var taskDefinition = firstTask.TaskDefinitionId;
                   // .Result blocks the calling thread until the statuses arrive, so the dialog
                   // opens with the full list.
                   var definitionStatuses = _tasksService.GetTaskDefinitionStatuses(taskDefinition).Result.AsIterable();
                   foreach (var status in definitionStatuses)
                   {
                       statuses.Add(status);
                   }
                   var taskStatus = _domainDialogService.ShowChangeStatusDialog(statuses, this.EventBus);
                   return taskStatus;
               },
               () => None);
        }

        public async Task ChangeTaskStatus(ITaskViewModel task, MyTaskStatus newStatus)
        {
            await task.ChangeTaskStatus(true, newStatus);
        }

        public async Task<Option<long>> ChangeTaskAssignee(IEnumerable<ITaskViewModel> tasks)
        {
            // Without a connection, the no-internet dialog is shown modally and no assignee is
            // picked, so the caller gets None.
            if (!_interopService.GetInternetConnectionState())
            {
                ((Window)GetNoInternetDialog(this.EventBus, GetNoInternetDialogRequest())).ShowDialogEx();
                return None;
            }

            var firstTask = tasks.HeadOrNone();

            // The first task is passed alongside the whole sequence, so the selection can consider
            // every task.
            return firstTask.Match(
                firstTask => SelectNewAssignee(firstTask, tasks),
                () => None);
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
            // The progress and completion callbacks are no-ops; cancellation comes from a source
            // linked to the caller's token.
            await _taskService.UploadTask(
                GetTaskModel(task),
                _ => { },
                (_, _) => { },
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        private async Task<ITaskViewModel> CreateTask(
            MyTask task,
            long assignee,
            IDictionary<long, string> customPropertyValues,
            string response)
        {
            // FirstOrDefault yields null when no definition matches, and the next lookups
            // dereference it.
            var taskDefinition = (await _tasksService.GetTaskDefinition(task.TaskDefinitionId, CancellationToken))
                .FirstOrDefault();

            var definitionCustomProperties = await _tasksService.GetTaskDefinitionCustomProperties(task.TaskDefinitionId, CancellationToken);

            var definitionStatuses = await _tasksService.GetTaskDefinitionStatuses(taskDefinition.TaskDefinitionId, CancellationToken);

            // May be null when the definition's form is not found.
            var formViewModel = await GetFormViewModel(taskDefinition);

            return _taskFactory(task, GetTaskDefinitionViewModel(taskDefinition, definitionStatuses, definitionCustomProperties, this, formViewModel), customPropertyValues, assignee, response);
        }

        private async Task<IFormViewModel> GetFormViewModel(TaskDefinition taskDefinition)
        {
            var form =
                await _formsService.GetForm(taskDefinition.FormId);

            // MatchUnsafe is used because the None branch returns null, which Match does not
            // allow.
            return form.MatchUnsafe(
                a => _viewModelService.GetFormViewModel(a, false, false),
                () => null
                );
        }

        private async Task<string> GetUsedContactManagerEntityName(long assigneeId, TaskDefinition taskDefinition)
        {
            var model = await _dataModelsService.GetDataModel(taskDefinition.ContactManagerModelId, taskDefinition.GetContactManagerViewId(), CancellationToken);

            // An empty string stands for a data model that could not be loaded.
            return await model.MatchAsync(
                async e => await e.EntityName(assigneeId),
                () => string.Empty
                );
        }

        private async Task<IDictionary<long, string>> GetDefinitionsNamesMap()
        {
            var taskDefinitionNameTaskPairs =
                TaskDefinitions.Map(definition => GetTaskDefinitionNameForDictionary(definition));

            var pairs = await TelvoLia.Common.Extensions.TaskExtensions.WhenAll(taskDefinitionNameTaskPairs);

            // ToDictionary throws if two definitions yield the same key.
            var map = pairs.ToDictionary(pair => pair.Item1, pair => pair.Item2);

            return map;
        }
    }
}
