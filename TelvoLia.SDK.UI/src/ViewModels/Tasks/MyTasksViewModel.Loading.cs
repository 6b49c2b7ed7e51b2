/*
 * Loads task definitions and tasks into the view model's observable collections, switches the
 * selected task definition filter and keeps the grid view's sort descriptions in step.
 * StartLoadTaskDefinitions builds a view model for each stored definition, with its custom
 * properties, statuses and form, and puts AllTasksTD first. LoadContentAsync then fetches tasks
 * for one definition or for all of them. It reuses task view models already listed by Id, creates
 * new ones through the factory and drops those no longer stored. Choosing a definition resets
 * filters, sorting, columns and bulk selection, then publishes events. Many steps are marshalled
 * to the UI thread through UIInvoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Microsoft.Win32;
using Serilog;
using ToastNotifications;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.ViewModels.Forms;
using BaseSettings = TelvoLia.SDK.DTO.Entities.Settings;
using Task = System.Threading.Tasks.Task;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        /// <summary>
        /// Raises a change notification under this method's own name. Then, on the UI thread, it
        /// selects the task, marks it read through the task service, re-applies sorting and
        /// invalidates the task; a null task only hides the details view.
        /// </summary>
        public void SelectTaskWithoutOpenTaskDetails(ITaskViewModel task)
        {
            OnPropertyChanged(nameof(SelectTaskWithoutOpenTaskDetails));

            UIInvokeAsync(async () =>
            {
                if (task is not null)
                {
                    task.IsSelected = true;
                    // Mark unread task as read before deep refreshing in next step
                    await _taskService.MarkTaskAsReaded((task as MyTaskViewModel)!.Model);
                    UpdateSortingOnViews();
                    task.InvalidateAll();
                }
                else
                    TaskDetailsViewVisible = false;
            });
        }

        public ITaskDefinitionViewModel? SelectedTaskDefinition
        {
            get => _taskDefinitionFilterViewModel;
            set
            {
                // Default sorting comes back when the selection is cleared, or when a different
                // definition is chosen while the list is sorted by Progress.
                if (value == null || (value.Model.TaskDefinitionId != _taskDefinitionFilterViewModel?.TaskDefinitionId && TasksSortField == TasksSortFields.Progress))
                    SetDefaultSorting();

                // True when a non-null value has a different id from the current one, or when null
                // arrives while the current entry is not the all-tasks entry (id -1). Example:
                // current 5, value null gives true; current -1, value null gives false.
                var tdSelectionChanged = !(value == null || _taskDefinitionFilterViewModel?.TaskDefinitionId == value.TaskDefinitionId) || (value == null && _taskDefinitionFilterViewModel?.TaskDefinitionId != -1);
                // Null falls back to AllTasksTD, so the backing field is never null after this
                // line.
                _taskDefinitionFilterViewModel = value ?? AllTasksTD;
                TaskDefinitionFilterViewModel = _taskDefinitionFilterViewModel;
                OnPropertyChanged(nameof(PlaceholderVisible));
                OnPropertyChanged(nameof(SortByTDVisible));

                if (tdSelectionChanged)
                {
                    // Pin sorting is kept only for the all-tasks entry; choosing a specific
                    // definition drops it.
                    if (!_taskDefinitionFilterViewModel.IsAllTasksTD && TasksSortField == TasksSortFields.Pin)
                        SetDefaultSorting();

                    TaskDetailsViewVisible = false;
                    OnPropertyChanged(nameof(SelectedTaskDefinition));

                    // Runs only on a real change: invalidates the root view model, resets filters,
                    // re-sorts and rebuilds the grid columns for the new definition.
                    EventBus.Publish(new RootVMInvalidationRequested());
                    ResetTasksFilters(true);
                    UpdateSortingOnViews();
                    Columns = CreateDataGridColumns();
                    OnPropertyChanged(nameof(Columns));

                    UIInvoke(() => SetTDCustomProperties());

                    // Any bulk selection made under the previous definition is cleared.
                    BulkActionsViewModel.ClearSelectionCommand.Execute(BulkActionsViewModel);
                }

                // Runs on every assignment, even an unchanged one: it re-applies table sorting and
                // column widths, then recomputes the scroll bar margin and frozen column count.
                UIInvoke(() =>
                {
                    UIInvoke(() =>
                    {
                        TableViewPage.UpdateSorting();
                        ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth);
                    });
                    HorizontalScrollBarMargin = (this as ITasksViewModel).GetGridHorizontalScrollBarLeftMargin();
                    TableViewPage.FrozenColumnCount = (this as ITasksViewModel).CalculateFrozenColumnsCount();
                });

                // Also published when the selection did not change; the getter cannot return null
                // here because of the fallback above.
                EventBus.Publish(new SelectedTaskDefinitionChanged(SelectedTaskDefinition!.TaskDefinitionId));
            }
        }

        /// <summary>
        /// With no filter or the all-tasks entry (id -1), both property lists become empty.
        /// Otherwise one view model is built per custom property, ordered by Id and given its index
        /// i. The card view copy is ordered by title instead.
        /// </summary>
        private void SetTDCustomProperties()
        {
            if (TaskDefinitionFilterViewModel == null || TaskDefinitionFilterViewModel.TaskDefinitionId == -1)
            {
                CustomProperties = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
                CustomPropertiesForCardView = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
            }
            else
            {
                var customProperties = TaskDefinitionFilterViewModel.CustomProperties.Values.OrderBy(a => a.Id).ToArray();
                CustomProperties = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>();
                for (var i = 0; i < customProperties.Length; i++)
                    CustomProperties.Add(new TaskDefinitionCustomPropertyViewModel(EventBus, UserContext, _settingsService, customProperties[i], this, i, Logger));
                CustomPropertiesForCardView = new ObservableCollection<ITaskDefinitionCustomPropertyViewModel>(CustomProperties.OrderBy(a => a.CustomProperty.Title));
                // HACK: Refresh selected field from settings 
                TasksSortFieldCustomProperty = TasksSortFieldCustomProperty;
            }
            OnPropertyChanged(nameof(CustomProperties));
            // Column widths are recalculated after the property columns change.
            ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth);
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription, however often this
        /// is called.
        /// </summary>
        public void SetSortingProperties(CollectionView view)
        {
            ((INotifyCollectionChanged)view.SortDescriptions).CollectionChanged -= SortDescriptionsCollectionChanged;
            // The first sort description other than Pinned sets the stored direction. With none,
            // the direction keeps its previous value.
            view.SortDescriptions.Filter(a => a.PropertyName != "Pinned").HeadOrNone().IfSome(s => _tasksSortDirection = s.Direction == ListSortDirection.Ascending ? TasksSortDirection.Ascending : TasksSortDirection.Descending);
            ((INotifyCollectionChanged)view.SortDescriptions).CollectionChanged += SortDescriptionsCollectionChanged;
        }

        /// <summary>
        /// Replaces any IsDueDateEmpty description with a fresh one placed just before DueDate, in
        /// the current direction. Example: [Pinned, DueDate] becomes [Pinned, IsDueDateEmpty,
        /// DueDate]. Without a DueDate description nothing is inserted.
        /// </summary>
        private void UpdateDueDateForSorting(CollectionView view)
        {
            view.SortDescriptions.Find(a => a.PropertyName == "IsDueDateEmpty").IfSome(empty => view.SortDescriptions.Remove(empty));
            view.SortDescriptions.Find(a => a.PropertyName == "DueDate").IfSome(dueDate => view.SortDescriptions.Insert(view.SortDescriptions.IndexOf(dueDate), new SortDescription("IsDueDateEmpty", _tasksSortDirection == TasksSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending)));
        }

        public ObservableCollection<ITaskDefinitionViewModel> TaskDefinitions => _taskDefinitions!;
        public ObservableCollection<ITaskViewModel>? Tasks => _tasks;

        public bool ViewScroledToEnd
        {
            get => viewScroledToEnd;
            set
            {
                // Notifies and invalidates GetMoreViewModel on every assignment, even one with an
                // unchanged value.
                viewScroledToEnd = value;
                OnPropertyChanged(nameof(ViewScroledToEnd));
                GetMoreViewModel?.InvalidateAll();
            }
        }

        public bool UnreadTasksFilterVisible => true;
        public bool NotUploadedTasksFilterVisible => true;

        /// <summary>
        /// The assignment filters always read false and their setters discard the value, so here
        /// they stay off and hidden.
        /// </summary>
        public bool UnassignedTasksFilterApplied { get { return false; } set { } }
        public bool UnassignedTasksFilterVisibility => false;
        public bool AssignedToMeTasksFilterApplied { get { return false; } set { } }
        public bool AssignedToMeTasksFilterVisibility => false;
        public bool AssignedToOthersTasksFilterApplied { get { return false; } set { } }
        public bool AssignedToOthersTasksFilterVisibility => false;

        public bool ShowNoTasksMessage => false;
        public string NoTasksAvailableMessage => string.Empty;
        public bool NoInternetConnection => false;

        /// <summary>
        /// Any change to the sort descriptions re-reads the direction from the default view of
        /// Tasks.
        /// </summary>
        private void SortDescriptionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (Tasks is not null and var observableTasks)
                if (CollectionViewSource.GetDefaultView(observableTasks) is CollectionView view and not null)
                    SetSortingProperties(view);
        }

        public async Task StartLoadTaskDefinitions()
        {
            try
            {
                // The semaphore serialises loads, so two callers cannot interleave Clear and
                // AddRange on the shared collection.
                await TDLoadSemaphore!.WaitAsync();
                var taskDefinitionViewModels = await LoadTaskDefinitions();
                Application.Current.InvokeIfRequired(() =>
                {
                    // The contents are replaced in place on the UI thread, so bindings keep the
                    // same collection instance.
                    _taskDefinitions!.Clear();
                    _taskDefinitions!.AddRange(taskDefinitionViewModels);
                    OnPropertyChanged(nameof(TaskDefinitions));
                    // The all-tasks entry counts as managed when any listed definition is managed.
                    AllTasksTD.Model.Managed = TaskDefinitions.Any(a => a.Managed);
                }, DispatcherPriority.Normal);
            }
            finally
            {
                TDLoadSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds the view models concurrently, ordered by title, with each definition's
        /// properties, statuses and form fetched in turn. A definition that fails rethrows and
        /// aborts the whole batch.
        /// </summary>
        private async Task<ThreadSafeObservableCollection<ITaskDefinitionViewModel>> LoadTaskDefinitions()
        {
            // Read before loading; only an existing selection is restored from settings
            // afterwards.
            var selectionExists = SelectedTaskDefinition is not null;
            var taskDefinitionsVMs = new ThreadSafeObservableCollection<ITaskDefinitionViewModel>();
            try
            {
                // All per-definition tasks are awaited together under the source's token, or under
                // no token when there is no source.
                taskDefinitionsVMs!.AddRange(await (await _tasksService.GetAllTaskDefinitions(CancellationToken))
                .OrderBy(a => a.Title)
                .Map(async @_ =>
                {
                    try
                    {
                        var customProperties = await _tasksService.GetTaskDefinitionCustomProperties(@_.TaskDefinitionId, CancellationToken);
                        var statuses = await _tasksService.GetTaskDefinitionStatuses(@_.TaskDefinitionId, CancellationToken);
                        var formVM = await GetFormViewModel(@_);

                        return GetTaskDefinitionViewModel(@_, statuses, customProperties, this, formVM);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                })
                .WhenAll(CancellationTokenSource?.Token ?? default));

                if (selectionExists)
                {
                    var settings = await _settingsService.GetSettingsAsync();
                    // Picks the definition saved in settings, else AllTasksTD. The assignment runs
                    // the setter, with its resets and events.
                    SelectedTaskDefinition = taskDefinitionsVMs.Find(a => a.TaskDefinitionId == settings.TaskDefinitionFilter).Match(a => a, () => AllTasksTD);
                }
            }
            catch (OperationCanceledException ex)
            {
                // ignored
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occured during loading task definitions: {ex}");
            }

            taskDefinitionsVMs.Insert(0, AllTasksTD);
            return taskDefinitionsVMs;
        }

        public void UpdateStyles()
        {
            // Only the first lookup runs directly. The other two go through UIInvoke and return
            // its result.
            _gridCellWithAlertIconStyle = TableViewPage.FindResource("CellStyleWithAlertIcon") as Style;
            _defaultGridCellStyle = this.UIInvoke(() => TableViewPage.FindResource("CellStyle") as Style);
            _selectorGridCellStyle = this.UIInvoke(() => TableViewPage.FindResource("SelectorCellStyle") as Style);
        }

        public async Task LoadContentAsync(Option<long> taskDefinitionId, Option<SelectedTaskContext> selectedTaskToKeep)
        {
            // Rebuilds the current filter's view model from freshly fetched properties, statuses
            // and form before the tasks load.
            if (TaskDefinitionFilterViewModel is not null)
            {
                var customProperties = await _tasksService.GetTaskDefinitionCustomProperties(TaskDefinitionFilterViewModel.TaskDefinitionId, CancellationToken);
                var statuses = await _tasksService.GetTaskDefinitionStatuses(TaskDefinitionFilterViewModel.TaskDefinitionId, CancellationToken);
                var formVM = await GetFormViewModel(TaskDefinitionFilterViewModel.Model);

                TaskDefinitionFilterViewModel = GetTaskDefinitionViewModel(TaskDefinitionFilterViewModel.Model, statuses, customProperties, this, formVM);
                UIInvoke(() => SetTDCustomProperties());
            }

            // Some id fetches that definition's tasks; None fetches every task.
            var tasksEntity = await taskDefinitionId.MatchAsync(
                 a => _tasksService.GetTasks(a, CancellationToken),
                 () => _tasksService.GetAllTasks(CancellationToken)
            );
            // Null entries are dropped, and repeated TaskIds keep their first occurrence.
            var tasks = tasksEntity.Filter(a => a is not null).DistinctBy(a => a.TaskId);
            var assigneeNames = await GetAssigneeNames();
            var fallbackAssigneeName = GetFallbackAssigneeName(assigneeNames);

            // When one definition is loaded, entries of other definitions leave the list; loading
            // all removes nothing here. ToArray snapshots the matches, so Tasks is not changed
            // while it is enumerated.
            taskDefinitionId.Match(
                id => Tasks!.Filter(t => t.TaskDefinitionId != id),
                () => Enumerable.Empty<ITaskViewModel>()
            ).Filter(t => t is not null).ToArray().Iter(t => Tasks!.Remove(t));

            // Snapshot of the list before updating, used both to match and to find stale entries.
            var existingTasks = Tasks!.ToArray();
            // Duplicate OfflineIds are dropped first, so building the dictionary cannot fail on a
            // repeated key.
            var responses = (await _responsesService.GetAllResponses(CancellationTokenSource?.Token ?? default))
                    .DistinctBy(response => response.OfflineId)
                    .ToDictionary(response => response.OfflineId);
            var customPropertyValues = (await _tasksService.GetAllCustomPropertiesValues(CancellationToken))
                                        .GroupBy(value => value.TaskId)
                                        .ToDictionary(group => group.Key, group => group.ToArray());
            // A task already listed keeps its view model; a new one gets one from the factory with
            // its property values, its definition's assignee name and its response.
            void CreateDataGrid2TaskExtraProps(MyTask task)
            {
                // Null when the task has no offline id or no stored response matches it.
                var response = task.ResponseOfflineId is not null && responses.TryGetValue(task.ResponseOfflineId, out var found) ? found : null;
                // A task without stored values gets an empty array.
                var properties = customPropertyValues.TryGetValue(task.Id, out var values) ? values : [];
                existingTasks.Find(taskVm => taskVm.Id == task.Id).Match(
                    taskVm =>
                    {
                        ((MyTaskViewModel)taskVm).Model = task;
                        taskVm.Response = response;
                        taskVm.SetCustomProperties(properties);
                    },
                    () => TaskDefinitions.Find(td => td.TaskDefinitionId == task.TaskDefinitionId).IfSome(td =>
                    {
                        // Uses the definition's own non-empty name, else the fallback. Example:
                        // names {1: "", 2: "X"} give a task of definition 1 the name "X".
                        var assignee = assigneeNames.TryGetValue(task.TaskDefinitionId, out var name) && name != string.Empty ? name : fallbackAssigneeName;
                        var taskVm = _taskFactory(task, td, properties, assignee, response);
                        // Hooks up removal and status handling for this task before it joins the
                        // list.
                        BindTaskViewModelEvents(taskVm);
                        UIInvoke(() => Tasks!.Add(taskVm));
                    }));
            }
            tasks.Iter(CreateDataGrid2TaskExtraProps);
            // Tasks no longer stored are dropped from the list.
            existingTasks.Filter(taskVm => !tasks.Any(task => task.Id == taskVm.Id)).Iter(taskVm => UIInvoke(() => Tasks!.Remove(taskVm)));

            // Columns are rebuilt, the selection is cleared and the table is rebound on the UI
            // thread. Then the all-tasks count is refreshed.
            Columns = CreateDataGridColumns();
            OnPropertyChanged(nameof(Columns));

            SelectedTask = null;
            UIInvoke(() => ChangeTableDataContextAsync());

            AllTasksTD.UpdateTasksCount();
        }

        /// <summary>
        /// Setting the table's data context again makes it rebind its rows and the new columns.
        /// </summary>
        private void ChangeTableDataContextAsync()
        {
            TableViewPage.DataContext = null;
            TableViewPage.DataContext = this;
            // Sorting is re-applied after the rebind.
            UpdateSortingOnViews();
        }

        private static string GetFallbackAssigneeName(IDictionary<long, string> assigneeNames)
        {
            // Takes the first non-empty name in the dictionary's enumeration order, or an empty
            // string when all are empty.
            var fallbackKV = assigneeNames.Find(a => a.Value != string.Empty);
            return fallbackKV.Match(a => a.Value, () => string.Empty);
        }

        /// <summary>
        /// Formats one assignee name per definition concurrently and keys the results by definition
        /// id.
        /// </summary>
        private async Task<IDictionary<long, string>> GetAssigneeNames() =>
            (await TaskDefinitions.Map(async td =>
                {
                    var taskDefinitionId = td.TaskDefinitionId;
                    // The current user's contact id, or 0 when there are no sync settings.
                    var contactId = _userService.SyncSettings.Match(a => a.ContactId, () => 0);
                    var assigneeName = await GetAssigneeNameFormatted(contactId, td.Model);
                    return (taskDefinitionId, assigneeName);
                }).WhenAll()).ToDictionary(pair => pair.taskDefinitionId, pair => pair.assigneeName);

        public void BindTaskViewModelEvents(ITaskViewModel newTaskVm)
        {
            // Each subscription only fires for this view model's TaskId and is scoped to
            // UserContext.
            EventBus.Subscribe<TaskStatusChanged>(OnTaskStatusChanged, @event => @event.TaskId == newTaskVm.TaskId, lifetime: SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<TaskUnassigned>(TaskUnassigned, @event => @event.TaskId == newTaskVm.TaskId, lifetime: SubscriptionLifetime.Scoped, UserContext);
            EventBus.Subscribe<TaskReassigned>(TaskReassigned, @event => @event.TaskId == newTaskVm.TaskId, lifetime: SubscriptionLifetime.Scoped, UserContext);
        }

        /// <summary>
        /// A pin change re-sorts the views on the UI thread.
        /// </summary>
        private void TaskPinStateChanged(TaskPinStateChanged @event) => UIInvoke(() => UpdateSortingOnViews());

        /// <summary>
        /// An unassigned or reassigned task leaves this list.
        /// </summary>
        private void TaskUnassigned(TaskUnassigned @event) => RemoveTask(@event.TaskId);
        private void TaskReassigned(TaskReassigned @event) => RemoveTask(@event.TaskId);

        private void RemoveTask(long taskId)
        {
            // Removes the first task with that id; an unknown id does nothing.
            Tasks!.Find(t => t.TaskId == taskId).IfSome(task =>
            {
                Tasks!.Remove(task);
            });
        }
    }
}
