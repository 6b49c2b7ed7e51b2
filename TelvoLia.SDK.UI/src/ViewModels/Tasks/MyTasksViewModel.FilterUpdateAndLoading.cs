/*
 * Refreshes the stored task filter sets against the current task definitions, statuses and custom
 * properties, and loads definitions and tasks into this view model's lists. UpdateFilter reads
 * every stored set, checks each filter against current data, marks the set outdated when a filter
 * points at something missing, and saves the set back. LoadTaskDefinitionsAsync fills the
 * taskDefinitions field under a semaphore. LoadTasksForTaskDefinitionAsync then builds definition
 * view models from that field and sorts the loaded tasks into the today, future, repeated and
 * closed lists.
 */
using LanguageExt;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TelvoLia.Common.DeepLinks.Navigation;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Enums;
using TelvoLia.SDK.Globalization;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Forms;
using TelvoLia.SDK.Interfaces.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Commands.Forms;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Forms;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.Views.Forms;
using TelvoLia.SDK.UI.Views.Tasks;
using TelvoLia.Utils;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        public async Task UpdateFilter(CancellationToken cancellationToken)
        {
            // All lookup data is loaded once, before the loop, and shared by every filter set.
            var taskFilterSets = await _tasksFilterSetService.GetAllFilterSets(CancellationToken);
            var taskDefinitions = (await _tasksService.GetAllTaskDefinitions(CancellationToken)).ToList();
            var taskStatuses = (await _tasksService.GetAllTaskStatuses(CancellationToken)).ToList();
            var customProperties = (await _tasksService.GetAllTaskDefinitionsCustomProperties(CancellationToken)).ToList();
            var allTaskPropertyValues = (await _tasksService.GetAllCustomPropertiesValues(CancellationToken)).ToList();
            foreach (var taskFilterSet in taskFilterSets)
            {
                //Select all the custom properties for the current task definition, and sort it by id
                //This is needed so we can dinamically set the filter dataset and access to the correct index
                var filteredCustomProperties = customProperties.Filter(a => a.TaskDefinitionId == taskFilterSet.TaskDefinitionId).OrderBy(a => a.Id).ToList();
                var taskFilters = new List<AbstractTaskFilter>();
                // The binder limits the types that the stored JSON can create while it is
                // deserialized.
                var filterSet = JsonConvert.DeserializeObject<FilterSet>(taskFilterSet.FilterSet, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new FilterSetSerializationBinder() });
                foreach (var filter in filterSet.Filters)
                {
                    //If its a rawduedate filter, we must first check if the taskdefinion is outdated
                    if (filter.PropertyName == "RawDueDate")
                    {
                        // An Id of -1 is the all-tasks set, so a due-date filter there stays valid
                        // only if every definition requires a due date. If one of three
                        // definitions does not, the set is outdated. First throws when no
                        // definition has the set's Id.
                        bool isDueDateRequired = taskFilterSet.TaskDefinitionId == -1 ? taskDefinitions.All(a => a.RequireDueDate == true) : taskDefinitions.First(a => a.Id == taskFilterSet.TaskDefinitionId).RequireDueDate;
                        if (!isDueDateRequired)
                        {
                            filterSet.IsOutdated = true;
                        }
                    }

                    //Get the matching difinition that is related with the current filter
                    var customProperty = filteredCustomProperties.FirstOrDefault(a => filter.PropertyName.Equals($"{nameof(TaskBaseViewModel.CustomPropertiesViewModels)}[{a.Id}]"));

                    // Any filter other than status, definition name or due date is treated as a
                    // custom-property filter.
                    if (filter.PropertyName != "Status" && filter.PropertyName != "TaskDefinitionName" && filter.PropertyName != "RawDueDate")
                    {
                        if (customProperty is null)
                        {
                            filterSet.IsOutdated = true;
                        }
                        else
                        {
                            filter.Label = customProperty.Title;
                            // Filters point at the position in the Id-ordered list, not at the Id.
                            // With properties 7, 3 and 9, a filter on
                            // CustomPropertiesViewModels[9] becomes
                            // CustomPropertiesViewModelsFiltered[2], labelled with that property's
                            // title.
                            var index = filteredCustomProperties.IndexOf(customProperty);
                            filter.PropertyName = $"{nameof(MyTaskViewModel.CustomPropertiesViewModelsFiltered)}[{index}]";
                        }
                    }
                    // A property whose QuestionId is -1 makes the set outdated, and its dataset is
                    // not rebuilt. The filter itself stays in the set.
                    if (customProperty?.QuestionId == -1)
                    {
                        filterSet.IsOutdated = true;
                        continue;
                    }
                    // Only property filters get their selectable values rebuilt from current
                    // statuses and property values.
                    if (filter.FilterType == TaskFilterType.PropertyFilter && !taskFilters.Contains(filter))
                    {
                        var datasetCollection = UpdateGeneralFilterValues(taskFilterSet.TaskDefinitionId, filterSet, filter, taskStatuses,
                            allTaskPropertyValues, customProperty);
                        filter.Configure(datasetCollection);
                    }
                }
                //Update filter set
                var updatedFilters = filterSet.Filters.ToList();
                taskFilters.Iter(a => {
                    updatedFilters.Add(a);
                });
                // Outdated filters are kept in the saved set, so the set itself records that it is
                // outdated.
                filterSet.Filters = updatedFilters.ToArray();
                // Type names are written so that the next read can rebuild the concrete filter
                // types through the binder.
                taskFilterSet.FilterSet = JsonConvert.SerializeObject(filterSet, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
                // Each set is saved as soon as it is processed, so sets handled before a failure
                // stay saved.
                await _tasksFilterSetService.UpdateFilterSet(taskFilterSet);
            }
        }

        public async Task UpdateItem(long taskId)
        {
            // An Id not present in Tasks is skipped, but the change notice below is still raised.
            await Tasks.Find(a => a.Model.Id == taskId)
                .IfSomeAsync(a => UpdateItem(a));
            OnPropertyChanged(nameof(Tasks));
        }
        public async Task LoadTaskDefinitionsAsync()
        {
            // Loads are serialized, and the release in finally keeps a failed load from blocking
            // later ones.
            await TDLoadSemaphore.WaitAsync();

            try {
                var taskDefinitions = await LoadTaskDefinitions();

                // The field is assigned through the application dispatcher, so the task-building
                // code that reads it sees the loaded definitions.
                Application.Current.InvokeIfRequired(() => this.taskDefinitions = taskDefinitions, DispatcherPriority.Normal);
            } finally {
                TDLoadSemaphore.Release();
            }
        }

        public async Task OpenTaskItem(ITaskViewModel task, bool resetAllFilters = true, ITaskFilter? customTaskFilter = null)
        {
            if (task != null)
            {
                task.IsSelected = true;

                // Read state can affect filters and order, so sorting is refreshed after marking.
                await _taskService.MarkTaskAsReaded((task as MyTaskViewModel).Model);

                UpdateSortingOnViews();

                task.InvalidateAll();

            }
            else
                TaskDetailsViewVisible = false;
        }
        /// <summary>
        /// The flag is turned on when any definition completes on closed assignment. This method
        /// never turns it off.
        /// </summary>
        public void GetTaskClosedByTaskDefinition(List<ITaskDefinitionViewModel> taskDefinitions)
        {

            foreach (var taskDefinition in taskDefinitions)
            {
                if (taskDefinition.PhasesOfCompleting != null)
                {
                    if (taskDefinition.PhasesOfCompleting.Contains(TelvoLia.Common.Tasks.TaskCompletingPhase.OnClosedAssingment))
                    {
                        OcultTasksCloseByAssignments = true;
                    }
                }

            }
        }
        public IEnumerable<ITaskViewModel> OcultTasksCloseByAssignmentsMethod(IEnumerable<ITaskViewModel> tasks)
        {
            if (OcultTasksCloseByAssignments)
            {
                // With the flag on, only tasks that have no assignee or an active assignee are
                // kept. The filter is lazy and runs when the result is enumerated.
                tasks = tasks.Where(o => (o is MyTaskViewModel firstTask && firstTask.Assignee == null) || (o is MyTaskViewModel secondTask && secondTask.Assignee.IsActive));
            }
            return tasks;
        }
        private async Task<IEnumerable<MyTask>> GetAllTasks(long? tdId) => await _tasksService.GetTasks(tdId, CancellationToken);
        private async Task<IEnumerable<MyTask>> GetAllTasksWithData() => await _tasksService.GetAllTasks(CancellationToken);
        public async Task LoadTasksForTaskDefinitionAsync(long? tdId = null)
        {
            // The definition view models are rebuilt from the taskDefinitions field on each call.
            TaskDefinitionRefreshModel = null;

            TaskDefinitions.Clear();

            foreach (var td in taskDefinitions)
            {
                var tdv = new TaskDefinitionViewModel(_taskService);
                var workFieldOfView = WorkfieldViewModels.FirstOrDefault(wf => wf.Equals(td.Workfield));

                // When no workfield matches, the new view model keeps the workfield it was created
                // with.
                if (workFieldOfView != null)
                {
                    tdv.WorkfieldViewModel = workFieldOfView;
                }

                tdv.Model = td;
                // Value throws if a definition has no last-read date.
                tdv.LastOpened = td.LastDateRead.Value;
                TaskDefinitions.Add(tdv);
            }
            GetTaskClosedByTaskDefinition(TaskDefinitions);

            // A stale cache only sets NeedsUpdate, and loading goes on with the stored tasks.
            if (!await _tasksService.AreTasksUpdated(DateTime.Now)) NeedsUpdate = true;


            // With an Id, only that definition's tasks are loaded. Otherwise every task is loaded.
            List<MyTask> tasks = tdId.HasValue? (await GetAllTasks(tdId)).ToList() : (await GetAllTasksWithData()).ToList();
            Application.Current.InvokeIfRequired(() =>
            {
                OriginalSourceEqualsForceSorting = false;
                // Each list gets its own predicate over the same tasks, and the predicates
                // overlap. A repeating task that is completed matches both the repeated and the
                // closed predicates. With an Id, that definition's workfield Id is passed on.
                CreateViewModelsForTaskList(ref _storedTodayTaskViewModel, TodayTasks, tdId.HasValue ? taskDefinitions.First(a => a.Id == tdId).Workfield?.Id : null, tasks, task => task.ActivableForCurrentDay && !task.RepeatsOn);
                CreateViewModelsForTaskList(ref _storedFutureTaskViewModel, FutureTasks, tdId.HasValue ? taskDefinitions.First(a => a.Id == tdId).Workfield?.Id : null, tasks, task => task.ExpiredBeforeStart && !task.RepeatsOn);
                CreateViewModelsForTaskList(ref _storedRepeatedTaskViewModels, RepeatedTasks, tdId.HasValue ? taskDefinitions.First(a => a.Id == tdId).Workfield?.Id : null, tasks, task => task.RepeatsOn);
                CreateViewModelsForTaskList(ref _storedClosedTaskViewModel, ClosedTasks, tdId.HasValue ? taskDefinitions.First(a => a.Id == tdId).Workfield?.Id : null, tasks, task => task.Completed || task.Expired);
            });

            OnPropertyChanged(nameof(Tasks));
            OnPropertyChanged(nameof(TodayTasks));
        }
        /// <summary>
        /// The model is set before the lookups below, which read from it.
        /// </summary>
        public async Task SetCustomPropertiesAndResponses(MyTaskViewModel existingVm, MyTask task)
        {
            existingVm.Model = task;
            existingVm.Assignee = GetAssigneeById(task.TaskDefinitionId);
            // An empty offline Id leaves the current response as it is. An Id with no stored
            // response clears it.
            if (!string.IsNullOrEmpty(task.ResponseOfflineId))
            {
                if (!responses.TryGetValue(task.ResponseOfflineId, out var response))
                {
                    existingVm.Response = null;
                }
                else
                {
                    existingVm.Response = response;
                    // Edit permission is worked out again only when a response is found.
                    existingVm.FormResponseViewModel.EditAllowed = existingVm.IsEditAllowed();
                }
            }
            // Custom property values are fetched fresh for the task's Id each time.
            var val = await _tasksService.GetTaskCustomPropertiesValues(existingVm.Model.Id, CancellationToken);
            existingVm.SetCustomProperties(val);
        }
    }
}
