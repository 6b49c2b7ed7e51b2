/*
 * Keeps the grid of tasks assigned to the current user in step with the task services. It fetches
 * active assigned tasks, keeps those whose assignee matches the user's contact id, and adds,
 * updates or removes the matching view models in Tasks. Handlers tagged for IMyTasksViewModel
 * react to task state, status, assignment, custom property and form response events by refreshing
 * counts, measure units, filters and sorting. Sorting follows one rule throughout: when
 * _sortingActive is set, the user's sorters are applied to a task definition view; otherwise the
 * default or saved sorting is used.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Events.EventHandling;
using TelvoLia.SDK.Events.EventHandling.Messages;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.EventHandling;
using TelvoLia.SDK.Interfaces.Results;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.MainWindows;
using TelvoLia.SDK.Interfaces.UI.Services;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.DAL.Providers;
using Autofac;
using TelvoLia.SDK.Interfaces.EventHandling.Subscriptions;
using System.Windows.Data;
using Serilog;
using System.Windows.Input;
using FilterExtensions = TelvoLia.SDK.DTO.Extensions.FilterExtensions;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Interfaces.Results.Errors;
using TelvoLia.SDK.Interfaces.UI.Services.Tasks;
using Newtonsoft.Json;
using TelvoLia.Common;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.Providers;
using TelvoLia.SDK.Events.EventHandling.Messages.Tasks;
namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        /// <summary>
        /// Narrows the assigned tasks to one task definition. When SyncSettings holds no value, the
        /// contact id falls back to 0, so only tasks whose AssigneeId is 0 would pass. The match is
        /// evaluated again for each task while the result is enumerated.
        /// </summary>
        private async Task<IEnumerable<MyTask>> GetTasksAssignedToMe(long tdId)
        {
            MyTask[] tasks = await _assignedTasksService.GetActiveTasksAssignedToMeAsync();

            return tasks
                .Where(a => a.AssigneeId == _userService.SyncSettings.Match(e => e.ContactId, () => 0))
                .Where(a => a.TaskDefinitionId == tdId);
        }

        /// <summary>
        /// Same query as the private overload, without the task definition filter, so tasks from
        /// every definition are returned.
        /// </summary>
        public async Task<IEnumerable<MyTask>> GetTasksAssignedToMe()
        {
            MyTask[] tasks = await _assignedTasksService.GetActiveTasksAssignedToMeAsync();
            return tasks
                .Where(a => a.AssigneeId == _userService.SyncSettings.Match(e => e.ContactId, () => 0));
        }

        /// <summary>
        /// Reconciles the grid for one task definition with the server list. For example, if the
        /// grid holds tasks 1 and 2 and the server returns 2 and 3, task 2 is updated, task 3 is
        /// added and task 1 is removed.
        /// </summary>
        public async Task AddNewTasksAssignedToMe(long tdId)
        {
            IEnumerable<MyTask> tasks = await GetTasksAssignedToMe(tdId);
            // Snapshot taken before any adds, so view models created in the loop below are never
            // visited by the removal pass. ToArray also avoids enumerating Tasks while it is being
            // changed.
            ICollection<ITaskViewModel> existingTasks = Tasks.ToArray().Filter(taskVm => taskVm?.TaskDefinitionId == tdId)
                .ToArray();
            foreach (var task in tasks)
            {
                await existingTasks.Find(
                    taskVm => taskVm?.TaskDefinitionId == task.TaskDefinitionId &&
                              taskVm.TaskId == task.TaskId)
                .Match(
                    async existingVm =>
                    {
                        // Refreshes the task through the service first, and only then replaces the
                        // view model's model with the freshly fetched task.
                        await UpdateTask(task.TaskDefinitionId, task.TaskId);
                        existingVm.TaskModel = task;
                    },
                    async () =>
                    {
                        // New view models get their files and custom properties loaded before they
                        // are added, so the grid never shows a half-filled row.
                        var newTaskVm = CreateTaskViewModel(task);
                        newTaskVm.FilesListViewModel.LoadFiles(task.Files, task);
                        newTaskVm.TaskDetailsEditableContentViewModel.CustomPropertiesViewModel.LoadCustomProperties(task.CustomProperties, task, false);
                        // synchronous because of TableViewPage.SortingList order priority
                        UIInvoke(() => Tasks.Add(newTaskVm));
                    });
            }

            // Remove tasks that are not assigned to me
            foreach (var taskVm in existingTasks)
            {
                // The tasks query is still deferred, so each check reruns the Where filters over
                // the fetched array; no new service call is made.
                if(!tasks.Any(a => a.TaskDefinitionId == taskVm.TaskDefinitionId && a.TaskId == taskVm.TaskId))
                {
                    UIInvoke(() => Tasks.Remove(taskVm));
                }
            }

            // After reconciling, the grid is notified, the selection is cleared, the root view
            // model is invalidated and sorting is reapplied.
            OnPropertyChanged(nameof(Tasks));
            TableViewPage.UnselectAll();
            TableViewPage.GridLoaded();
            EventBus.Publish(new RootVMInvalidationRequested());
            UpdateSortingOnViews();

            // The scroll bar margin is recomputed last, after rows have been added or removed.
            HorizontalScrollBarMargin = ((ITasksViewModel)this).GetGridHorizontalScrollBarLeftMargin();
        }

        /// <summary>
        /// Returns the stored value for the definition, fallbackAssigneeName when the stored value
        /// is null or empty, and an empty string when the definition has no entry at all.
        /// </summary>
        private string GetPreviouslySelectedAssigneeId(long tdId)
        {
            if (assigneeNames.TryGetValue(tdId, out var value))
            {
                if (value.IsNullOrEmpty())
                    return fallbackAssigneeName;

                return value;
            }

            return String.Empty;
        }

        public void ResetGrouping()
        {
            // The grouping entry with PropertyId -1 is selected, and its key is then applied to
            // the grid's grouping.
            SelectedGroupingProperty = GroupingProperties
                .FirstOrDefault(a => a.PropertyId == -1);
            CheckGridGrouping(SelectedGroupingProperty.Key);
        }

        public void AddToRecentUsedIfNot(ITaskDefinitionViewModel selectedTasksTD)
        {
            // Adds the definition only when no recently used entry has the same TaskDefinitionId,
            // so repeated calls do not create duplicates. The entry is recorded against the user's
            // email.
            if (_recentUsedTasquesService.UsedTaskDefinitions
                .All(t => t.TaskDefinitionId != selectedTasksTD.TaskDefinitionId))
            {
                _recentUsedTasquesService.AddRecentTask(selectedTasksTD, _userService.UserEmail);
            }
        }

        public async Task UpdateUploadStateAsync()
        {
            // Items are awaited one after another in collection order, so each upload check
            // finishes before the next one starts.
            await UIInvokeAsync(async () =>
            {
                foreach (var item in Tasks)
                {
                    await item.OnUploadifUpAsync();
                }
            });
        }

        public void ResetSelection()
        {
            TableViewPage.UnselectAll();
        }

        public void RemoveTask(long taskId)
        {
            // Matches on TaskId alone, not on the task definition, and acts only on the first
            // match. Nothing happens when the id is not in Tasks.
            Tasks
                .Find(taskVM => taskVM.TaskId == taskId)
                .IfSome(taskVM =>
                {
                    UIInvoke(() =>
                    {
                        Tasks.Remove(taskVM);
                        // Both the task's own definition and AllTasksTD recount after the removal,
                        // so their counts already exclude this task.
                        taskVM.TaskDefinition.UpdateTasksCount();
                        AllTasksTD.UpdateTasksCount();
                        TaskDetailsViewVisible = false;

                        GetDefaultView(Tasks)
                            .IfSome(view =>
                            {
                                UIInvoke(() => view.Refresh());
                            });

                        // Columns are resized to the current grid width because removing a row can
                        // change the content widths.
                        ResizeColumns(Columns, TableViewPage.GridActualWidth);
                    });
                });
        }

        public async Task UpdateTask(long tdId, long taskId)
        {
            // Asks the service to update this single task of the definition and takes the first
            // result.
            var updatedTask = (await _assignedTasksService.UpdateTaskDefinitionTasksAsync(tdId, new[] { (long)taskId }))
                .FirstOrDefault();

            // An empty result means the task is no longer returned for this definition, so its row
            // is removed rather than filtered.
            if (updatedTask == default)
            {
                RemoveTask(taskId);
                return;
            }

            FilterTask(updatedTask);
        }

        public void FilterTask(MyTask updatedTask)
        {
            // Runs the simple assignment filter on a one-element array holding only the updated
            // task.
            _assignmentFilteredTasksService.SimpleFilterTasks(new[]{ updatedTask })
                .FirstOrDefault();
        }

        public async Task GlobalUpdateTasks()
        {
            // Builds a StatusId to Value map before the reload. ToDictionary throws if two
            // statuses share a StatusId.
            var taskStatuses = _customPropsValuesService.CurrentCustomPropertiesValues.OfType<TaskStatus>()
                .ToDictionary(ts => ts.StatusId, ts => ts.Value);

            await DataProvider.IgnoreWarnings(async () =>
            {
                var tasks = await _assignedTasksService.ReloadTasksAsync();

                var tasksToDelete = new Dictionary<long, long>();
                // Keyed by TaskId, so TaskIds must be unique among MyTaskViewModel items, or
                // ToDictionary throws.
                var myTasksVMs = Tasks
                    .OfType<MyTaskViewModel>()
                    .ToDictionary(x => x.TaskModel.TaskId);

                // ProcessMyTasks fills tasksToDelete, and DeleteTaskViewModel uses that map below,
                // so these two steps must stay in this order.
                _assignmentFilteredTasksService.ProcessMyTasks(tasks, tasksToDelete);

                UpdateTasksProperties(tasks, taskStatuses, myTasksVMs);

                DeleteTaskViewModel(tasksToDelete);

                // Each view model in the snapshot taken before the deletions is passed to the pair
                // overload of UpdateTask.
                myTasksVMs.ForEach(pair => UpdateTask(pair));

                // The full filter runs on the reloaded tasks first, and then each view model's
                // filter result is processed.
                _taskFilterService.FilterTasks(tasks);
                Tasks.ForEach(taskVm => ProcessTaskFilterResult(taskVm));

                // Reload files of the current tasks in TDP if there any
                if(FilesListViewModel != null && SelectedTask != null)
                    await _taskService.UpdateTaskFiles(SelectedTask as MyTaskViewModel);

                // Sorting is reapplied last inside the warning-suppressed block, after all rows
                // have changed.
                UpdateSortingOnViews();
            });

            // Set color for rows that were changed
            FilterTasksToColor();

        }

        /// <summary>
        /// The loading overlay is shown before any work starts and hidden in finally, so it clears
        /// even if a step throws.
        /// </summary>
        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task TaskStateChanged(BaseTaskViewModel task)
        {
            TableViewPage.SetTableGridExclusiveOverlayPage(TableViewPageType.LoadingPage);

            try
            {
                var tdId = task.TaskModel.TaskDefinitionId;
                var task_id = task.TaskModel.TaskId;

                OnPropertyChanged(nameof(Tasks));

                // Attachments are reloaded only while the details page is open and the task is a
                // MyTaskViewModel.
                if (TaskDetailsPageVisible && task is MyTaskViewModel taskViewModel)
                    ReloadAttachmentsForOpenedTask(taskViewModel);

                // update tasks measure units for current task definition
                if (task is MyTaskViewModel td)
                    await OriginalityUpdateTaskUnits(td.TaskDefinition);

                // With user sorting active, the task definition view is re-sorted with this task's
                // id; otherwise the default view gets the default sorting.
                if (_sortingActive)
                {
                    ApplyTasksSorting(GetTaskDefinitionView(tdId), task_id);
                }
                else
                {
                    ApplyDefaultTasksSorting(GetDefaultView(Tasks));
                }

                // The task is re-filtered after sorting, and then the filtered task list is
                // reloaded for it.
                await _assignmentFilteredTasksService.FilterTaskViewModel(task);

                ReloadedFilteredTasks(task);
            }
            finally
            {
                TableViewPage.HideTableGridExclusiveOverlayPage();
            }
        }

        /// <summary>
        /// Follows the same steps as TaskStateChanged and, when a filters manager exists, also
        /// reapplies the selected filter set, since a status change can change which tasks pass
        /// status filters.
        /// </summary>
        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task TaskStatusChanged(BaseTaskViewModel task)
        {
            TableViewPage.SetTableGridExclusiveOverlayPage(TableViewPageType.LoadingPage);

            try
            {
                var tdId = task.TaskModel.TaskDefinitionId;
                var task_id = task.TaskModel.TaskId;

                OnPropertyChanged(nameof(Tasks));

                if(TaskDetailsPageVisible && task is MyTaskViewModel taskViewModel)
                    ReloadAttachmentsForOpenedTask(taskViewModel);

                // update tasks measure units for current task definition
                if(task is MyTaskViewModel td)
                    await OriginalityUpdateTaskUnits(td.TaskDefinition);

                if (_sortingActive)
                {
                    ApplyTasksSorting(GetTaskDefinitionView(tdId), task_id);
                }
                else
                {
                    ApplyDefaultTasksSorting(GetDefaultView(Tasks));
                }

                await _assignmentFilteredTasksService.FilterTaskViewModel(task);

                ReloadedFilteredTasks(task);

                // fixes filtering by statuses after status change, and update other statuses
                if (_filtersManager is not null)
                    await TryApplyFilters(SelectedFiltersSet, _filtersManager);
            }
            finally
            {
                TableViewPage.HideTableGridExclusiveOverlayPage();
            }
        }

        /// <summary>
        /// Removes the task from the grid at once, with no loading overlay, and recounts tasks for
        /// its definition and for AllTasksTD before re-sorting.
        /// </summary>
        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task TaskUnassigned(ITaskViewModel task)
        {
            var newTaskVm = task;
            var id = newTaskVm.TaskId;

            UIInvoke(() => Tasks.Remove(newTaskVm));

            newTaskVm.TaskDefinition.UpdateTasksCount();
            AllTasksTD.UpdateTasksCount();

            OnPropertyChanged(nameof(Tasks));

            // update tasks measure units for current task definition
            if(task is MyTaskViewModel td)
                await OriginalityUpdateTaskUnits(td.TaskDefinition);

            if (_sortingActive)
            {
                ApplyTasksSorting(GetTaskDefinitionView(newTaskVm.TaskDefinitionId), id);
            }
            else
            {
                ApplyDefaultTasksSorting(GetDefaultView(Tasks));
            }

            ResizeColumns(Columns, TableViewPage.GridActualWidth);
        }

        /// <summary>
        /// Keeps the task in Tasks but switches the grid tab to the task's definition and hides the
        /// details view before re-sorting and re-filtering.
        /// </summary>
        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task TaskReassigned(ITaskViewModel task)
        {
            var newTaskVm = task;
            var id = newTaskVm.TaskId;

            OnPropertyChanged(nameof(Tasks));
            SetupTaskGridTab(newTaskVm.TaskDefinitionId, TasksPanelType.TaskGrid);
            TaskDetailsViewVisible = false;

            // update tasks measure units for current task definition
            if(task is MyTaskViewModel td)
                await OriginalityUpdateTaskUnits(td.TaskDefinition);

            if (_sortingActive)
            {
                ApplyTasksSorting(GetTaskDefinitionView(newTaskVm.TaskDefinitionId), id);
            }
            else
            {
                ApplyDefaultTasksSorting(GetDefaultView(Tasks));
            }

            await _assignmentFilteredTasksService.FilterTaskViewModel(task);

            ReloadedFilteredTasks(task);

            ResizeColumns(Columns, TableViewPage.GridActualWidth);
        }

        /// <summary>
        /// The argument is ignored. The refresh, unselect and re-sort all run inside a single
        /// UIInvoke call.
        /// </summary>
        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public void TaskDefinitionSaved(BaseTaskViewModel _)
        {
            UIInvoke(() =>
            {
                OnPropertyChanged(nameof(Tasks));
                TableViewPage.Refresh();
                TableViewPage.UnselectAll();

                var caseView = GetDefaultView(Tasks);

                // Re-sorting is skipped when Tasks has no default view.
                if(caseView.IsSome)
                    ReSortView(caseView);
            });
        }

        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task CustomPropertyChanged(CustomPropertyChanged @event)
        {
            // While the grid tab is selected, the event is handled only when its sender is an
            // InfoTabViewModel that allows editing. When the grid tab is not selected, every event
            // is handled.
            if (TableViewPage.GridTabSelected && (@event.Sender is not InfoTabViewModel infoTab || !infoTab.EditableViewModel.State.EditingAllowed))
                return;

            await UIInvokeAsync(async () =>
            {
                // Casts each item in the default view to ITaskViewModel. When there is no default
                // view, the task counts as not in the current view.
                var taskIsInCurrentView = GetDefaultView(Tasks)
                    .Map(a => a.Cast<object>().Any(a => ((ITaskViewModel)a).Equals(@event.TaskViewModel)))
                    .IfNone(() => false);

                if (taskIsInCurrentView)
                {
                    var task = @event.TaskViewModel.TaskModel;
                    // Passes this handler itself as the callback to the details service, then
                    // copies the task's property values into TaskModel.
                    await _taskDetailsService.UpdateTaskDetails(task, @event.TaskViewModel, CustomPropertyChanged);
                    TaskModel.UpdateTaskTaskPropertyValuesByTask(task);
                }

                // Attachments are reloaded only when the details view is visible and shows the
                // same task as the event.
                if (TaskDetailsViewVisible && (SelectedTask?.Equals(@event.TaskViewModel) ?? false))
                    TaskDetailsEditableContentViewModel.LoadFileAttachments(@event.TaskViewModel.TaskModel, out MyTaskViewModel model);
            });
        }

        [Event(typeof(IMyTasksViewModel))]
        [EventHandler("Tasks")]
        public async Task TaskDefinitionFormResponseChanged(FormResponse response)
        {
            var taskVM = response.Task;

            // Without a task, the event is logged and ignored.
            if (response.Task == null)
            {
                Logger.Error("Unable to update the Sent To Client flag - task not found.");
                return;
            }

            var tdVM = response.Task.TaskDefinition;

            try
            {
                // Reloads the definition's custom properties before updating the response's view
                // model. Any failure is logged with its message and not rethrown.
                taskVM.TaskDefinition.CustomProperties = await _customPropertiesService.GetDefinedCustomPropertyViewModelsAsync(tdVM.TaskDefinitionId);

                response.UpdateViewModel();
            }
            catch (Exception e)
            {
                Logger.Error("Unable to update the Sent To Client flag." + e.Message);
            }
        }

        /// <summary>
        /// Returns the first matching definition's name, or an empty string when no definition
        /// matches or its name is null.
        /// </summary>
        private string GetTaskDefinitionName(long tdId) => _taskDefinitionManager.TaskDefinitions
            .Where(td => td.TaskDefinitionId == tdId)
            .Select(td => td.Name).FirstOrDefault() ?? "";


        private void UpdateSortingOnViews()
        {
            // Uses -1 as the definition id when no task definition is selected.
            LanguageExt.Option<CollectionViewSource> taskDefinitionView = GetTaskDefinitionView(SelectedVisibleTasquesVM?.TaskDefinitionId ?? -1);
            LanguageExt.Option<ListCollectionView> defaultView = GetDefaultView(Tasks);

            if (taskDefinitionView.IsSome || defaultView.IsSome)
            {
                taskDefinitionView.IfSome(view =>
                {
                    // Uses -1 as the task id when no task is selected.
                    var task_id = SelectedTask != null ? ((ITaskViewModel)SelectedTask).TaskId : -1;

                    // User sorters take precedence when sorting is active and at least one sorter
                    // is in use. Otherwise the saved sorting from settings is applied, but only
                    // when it holds at least one item.
                    if (_sortingActive && _usedSorters.Count != 0)
                    {
                        ApplyTasksSorting(view, task_id);

                        return;
                    }

                    var sorting = JsonConvert.DeserializeObject<SavedSortingItem[]>(settings.TasksSorting);

                    if (sorting.Length != 0)
                    {
                        ApplySortings(view, sorting);
                    }
                });

                // The default view gets the same choice of sorting as the task definition view
                // above. The saved sorting is deserialized again for each view.
                defaultView.IfSome(view =>
                {
                    var task_id = SelectedTask != null ? ((ITaskViewModel)SelectedTask).TaskId : -1;

                    if (_sortingActive && _usedSorters.Count != 0)
                    {
                        ApplyTasksSorting(view, task_id);

                        return;
                    }

                    var sorting = JsonConvert.DeserializeObject<SavedSortingItem[]>(settings.TasksSorting);

                    if (sorting.Length != 0)
                    {
                        ApplySortings(view, sorting);
                    }
                });

            }
        }
    }
}
