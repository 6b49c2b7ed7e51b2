/*
 * Builds, looks up and refreshes task items in the organized task list. GenerateNewTaskView
 * collects a task's cached response and custom values, has the UI provider build and bind a view
 * model, then inserts it. QueryDataModel reads an assignee's display name from the contact manager
 * model, filterTaskDefinitionId reloads filters and reapplies or resorts, and UpdateTaskFromEvent
 * refetches a listed task and its response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Events.TaskCenter;
using TelvoLia.SDK.Events.Tasks;
using TelvoLia.SDK.Core.Auth;
using TelvoLia.SDK.Core.Services.DataModels;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DAL.Queries.Tasks.Model;
using TelvoLia.SDK.DataModels.Queries;
using TelvoLia.SDK.DTO.ContactCenter;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.DataModels.Items;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Entities.Tasks.Messages;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.DTO.Entities.Gamification;
using TelvoLia.SDK.Interfaces.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.TasksMigration;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.ViewModels.Common;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        private async Task GenerateNewTaskView(MyTask task)
        {
            // Stays null when the task has no offline response id or the id is not in responses,
            // so the view model is built without a response.
            FormResponse? taskResponse = null;
            if (!string.IsNullOrEmpty(task.ResponseOfflineId))
                responses.TryGetValue(task.ResponseOfflineId, out taskResponse);

            // Tasks with no stored property values get an empty array instead of null.
            var customProperties = customPropertyValues.GetValue(task.Id)
                .Match(
                    values => values,
                    () => Array.Empty<MyTaskPropertyValue>());

            var newTaskVm = await _uiProvider.GenerateTaskViewModel(
                task,
                customProperties,
                GetTaskDefinition(task.TaskDefinitionId),
                taskResponse);

            _uiProvider.BindTaskViewModelEvents(newTaskVm);

            _uiProvider.UIInvoke(() =>
            {
                // The insert index is computed inside the same callback as the insert, so it
                // reflects the list at the moment of insertion.
                TasksOrganized.Insert(GetTaskInsertListIndex(newTaskVm.Model), newTaskVm);
                updateEmptyListMessage();
            });
        }

        private async Task<string> QueryDataModel(TaskDefinition taskDefinition, long assigneeId)
        {
            var data = await _queryProcessor
                .ProcessFullModelQuery(
                    new DataModelQuery
                    {
                        Id = assigneeId.ToString(),
                        ListId = taskDefinition.ContactManagerModelId,
                        ViewId = taskDefinition.GetContactManagerViewId(),
                        ValuesFormat = ValuesFormat.NameFormula
                    },
                    $"{taskDefinition.TaskDefinitionId}");

            // A failed query yields an empty string rather than an error.
            return data.Match(
                value => (value as FullModelQueryResponse).ComplexName,
                _ => string.Empty);
        }
        private async Task filterTaskDefinitionId(object currentFilterSet)
        {
            var result = await filtersSetProvider.GetFilterSet(true);
            
            result.Match(
                filtersSet =>
                {
                    Filters = filtersSet;
                    // A FilterParams with no FilterNameProp reapplies the filter whose Name equals
                    // FilterName, using its FilterValue; if no filter matches, nothing more
                    // happens. Any other argument, null included, only resorts the list.
                    if (currentFilterSet is FilterParams tasksFilterParams && string.IsNullOrEmpty(tasksFilterParams.FilterNameProp))
                    {
                        var tasksFilter = Filters.Filters.FirstOrDefault(f => f.Name == tasksFilterParams.FilterName);
                        if (tasksFilter is not null)
                        {
                            OnFilterChanged(tasksFilter, tasksFilterParams.FilterValue);
                        }
                    }
                    else
                    { 
                        sortTaskList();
                    }
                },
                _ =>
                {
                }
            );
        }

        private async Task UpdateTaskFromEvent(TaskUpdatedEvent @event)
        {
            // Events for tasks not in TasksOrganized are ignored.
            var taskVM = TasksOrganized.FirstOrDefault(tfVM => tfVM.Model.Id == @event.TaskId);
            if (taskVM is not null)
            {
                var taskViewModel = taskVM as MyTaskViewModel;
                await _tasksService.GetTask(@event.TaskId, CancellationTokenSource.Token)
                    .Match(async task =>
                    {
                        taskViewModel.Model = task;
						// Only items already holding a response refetch it; if none comes back,
						// the old response is kept and still reassigned to the form view model.
						if (taskVM.Response is not null)
						{
							var taskResponse = await _responsesService.GetResponse(taskVM.Response.OfflineId, CancellationToken);
							
							taskResponse.IfSome(response => taskVM.Response = response);
							
							taskVM.FormResponseViewModel.Model = taskVM.Response;
						}
				
                        // Runs after both model and response are replaced; if the task fetch
                        // returns nothing, the item is left untouched.
                        taskVM.InvalidateAll();
                    }, () => { });
            }
        }
    }
}
