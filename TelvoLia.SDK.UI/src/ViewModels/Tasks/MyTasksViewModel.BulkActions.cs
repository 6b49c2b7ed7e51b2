/*
 * Bulk actions on selected tasks, the filter flags, grid column sizing, sorting of the task
 * collection view, and several view-state properties of the task list view model. Each bulk action
 * comes in two parts: a preparation method that takes the whole selection, shows at most one
 * dialog and returns the chosen value as an Option, or None when the selection is empty or the
 * dialog gives nothing; and a per-task method that applies that value to one task, mostly in
 * silent mode. The filter properties read and write the shared FilterSet, which
 * UpdateSortingOnViews pushes into the default collection view of Tasks together with the sort
 * descriptions. Selecting a task marks it as read and re-runs the sorting.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.Views;
using Unit = LanguageExt.Unit;
using ZXing.Aztec.Internal;
using TelvoLia.SDK.DataModels;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel
  : ViewModelBase,
  IMyTasksViewModel,
  ITasksViewModel,
  IViewModelBase,
  IContextlessViewModelBase,
  IAbstractViewModel,
  INotifyPropertyChanged,
  ISearchable
{

    /// <summary>
    /// The dialog is built from the first task's definition only. allResponsesSubmitted is true
    /// only when every task has a response with status COMPLETED, so one task with a null Response
    /// makes it false. An empty selection returns None without showing any dialog.
    /// </summary>
    private async Task<Option<MyTaskStatus>> BulkTasksChangeStatusPreparation(IEnumerable<ITaskViewModel> tasks)
    {
        return tasks.HeadOrNone().Match(
            firstTask => _domainDialogService.ShowChangeStatusDialog(
                    currentStatusId: null,
                    allResponsesSubmitted: tasks.All(a => a.Response?.Status == ResponseStatus.COMPLETED),
                    taskDefinitionViewModel: firstTask.TaskDefinition
                    ),
            () => None);
    }

    /// <summary>
    /// Delegates to the task view model's own status change in silent mode; the token is not passed
    /// on.
    /// </summary>
    private async Task BulkTasksChangeStatus(ITaskViewModel task, MyTaskStatus newStatus, CancellationToken cancellationToken)
    {
        await task.ChangeTaskStatus(silentMode: true, newStatus);
    }

    /// <summary>
    /// Works on the underlying MyTask model through the task service, in silent mode, and forwards
    /// the token.
    /// </summary>
    private async Task BulkTasksChangeDueDate(ITaskViewModel task, DateTime newDueDate, CancellationToken cancellationToken)
    {
        await _taskService.ChangeTaskDueDate(GetTaskModel(task), newDueDate, silentMode: true, cancellationToken);
    }

    /// <summary>
    /// The first task is used only to check that the selection is not empty; the dialog itself
    /// takes no task data.
    /// </summary>
    private async Task<Option<DateTime>> BulkTasksChangeDueDatePreparation(IEnumerable<ITaskViewModel> tasks)
    {
        return tasks.HeadOrNone().Match(
            firstTask => _domainDialogService.ShowChangeDueDateDialog(),
            () => None);
    }

    /// <summary>
    /// Checks connectivity before anything else. When offline, a modal no-internet dialog is shown
    /// and None is returned without looking at the tasks.
    /// </summary>
    private async Task<Option<long>> BulkTasksReassignPreparation(IEnumerable<ITaskViewModel> tasks)
    {
        if (!_interopService.GetInternetConnectionState())
        {
            (ContextlessViewModelBase.GetNoInternetDialog(EventBus, GetNoInternetDialogRequest()) as Window).ShowDialogEx();
            return None;
        }

        return tasks.HeadOrNone().Match(firstTask =>
        {

            // The dialog is given the first task's definition and assignee, and a label that puts
            // the selection count before the resource text, e.g. "3 " plus the text for three
            // tasks. newAssigneeId is read right after ShowReassignDialog returns, so it holds a
            // value only if the callback ran with POSITIVE before that return; any other button
            // leaves it None.
            var newAssigneeId = Option<long>.None;
            _domainDialogService.ShowReassignDialog(_reassignTaskVMFactory(firstTask.TaskDefinition, firstTask.AssigneeId,
                $"{tasks.Count()} {GetResource("Tasks.MultipleUnassignReassingTasksLabel")}",
                (buttonKind, assigneeId) =>
                {
                    if (buttonKind == CustomDialogButtonKind.POSITIVE)
                    {
                        newAssigneeId = assigneeId;
                    }

                    return Task.CompletedTask;
                }));
            return newAssigneeId;
        }, () => None);
    }

    /// <summary>
    /// Pending local changes are uploaded first. A failed upload throws, so the reassign is never
    /// attempted for that task. A false result from the service also throws, and TaskReassigned is
    /// published only after a successful reassign. The service call gets the view model's
    /// CancellationTokenSource, not this method's token.
    /// </summary>
    private async Task BulkTasksReassign(ITaskViewModel task, long newAssigneeId, CancellationToken cancellationToken)
    {
        if (task.IsModified)
        {
            var successfullyUploaded = await task.UploadTask(true);
            if (!successfullyUploaded)
            {
                throw new Exception("Task reassign failed at pre-upload stage");
            }
        }

        var reassigned = await _taskService.ReassingTask(GetTaskModel(task), newAssigneeId, silentMode: true, cts: CancellationTokenSource);
        if (!reassigned)
        {
            throw new Exception("Task reassign failed");
        }

        EventBus.Publish(new TaskReassigned(task.TaskId));
    }

    /// <summary>
    /// Pins the underlying model; the token is not used.
    /// </summary>
    private async Task BulkTasksPin(ITaskViewModel task, CancellationToken cancellationToken)
    {
        await _taskService.PinTask(GetTaskModel(task));
    }

    private async Task BulkTaskUnassign(ITaskViewModel task, CancellationToken cancellationToken)
    {
        await task.UnAssignTask(true, cancellationToken);
    }

    /// <summary>
    /// Unpins the underlying model; the token is not used.
    /// </summary>
    private async Task BulkTasksUnPin(ITaskViewModel task, CancellationToken cancellationToken)
    {
        await _taskService.UnpinTask(GetTaskModel(task));
    }

    private async Task BulkTasksUpload(ITaskViewModel task, CancellationToken cancellationToken)
    {
        // The progress and completion callbacks do nothing. The linked token source is cancelled
        // when the caller's token is cancelled.
        await _taskService.UploadTask(GetTaskModel(task), _ => { }, (__, _) => { }, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
    }

    /// <summary>
    /// Uses an "as" cast, so for any ITaskViewModel that is not a MyTaskViewModel the cast yields
    /// null and reading Model throws a NullReferenceException.
    /// </summary>
    private static MyTask GetTaskModel(ITaskViewModel task)
    {
        return (task as MyTaskViewModel).Model;
    }

    /// <summary>
    /// Reloads the uploaded task from the service and replaces the model on the matching view
    /// model. If no view model has that TaskId, or the service returns nothing, no model changes.
    /// The Tasks change notification is raised in every case.
    /// </summary>
    private async Task OnTaskUploaded(TaskUploaded @event)
    {
        await Tasks.Find(a => a.TaskId == @event.TaskId).IfSomeAsync(async vm =>
        {
            (await _tasksService.GetTask(vm.TaskId, CancellationToken)).IfSome(model => (vm as MyTaskViewModel).Model = model);
        });

        OnPropertyChanged(nameof(Tasks));
    }

    /// <summary>
    /// True exactly when the synced settings have HideCompleted set; false while no settings are
    /// available.
    /// </summary>
    private bool KioskMode()
    {
        return _userService.SyncSettings.Match(
               a => a.HideCompleted,
               () => false);
    }

    /// <summary>
    /// Assigns a fresh FilterSet first, so the flag setters below write into the new object. The
    /// Open filter is turned on only outside kiosk mode and only if requested. CreatedByMe and
    /// Recent keep whatever the new FilterSet starts with.
    /// </summary>
    public void ResetTasksFilters(bool openFilterApplied = true)
    {
        FilterSet = new Common.TaskFilters.FilterSet();
        OpenTasksFilterApplied = !KioskMode() && openFilterApplied;
        UnreadTasksFilterApplied = false;
        NotUploadedTasksFilterApplied = false;
        OverdueTasksFilterApplied = false;
        InvalidateAll();
    }

    /// <summary>
    /// Passes delegates rather than current values, so the logging context reads IsCardView and
    /// FilterSet.Open through those functions instead of capturing them once here.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parrentLogger)
    {
        return parrentLogger.ForFuncContext("IsCardView", () => IsCardView)
            .ForFuncContext("Open", () => FilterSet.Open);
    }

    public bool TasksLoadInProgress
    {
        get
        {
            return _tasksLoadInProgress;
        }
        // Also raises PlaceholderVisible, whose getter depends on this flag.
        set
        {
            _tasksLoadInProgress = value;
            OnPropertyChanged(nameof(TasksLoadInProgress));
            OnPropertyChanged(nameof(PlaceholderVisible));
        }
    }

    public bool SortByTDVisible => SelectedTaskDefinition.IsAllTasksTD;

    public bool PlaceholderVisible
    {
        get
        {
            // The placeholder is forced on while the selected definition is loading and has no
            // tasks yet. Otherwise it follows TasksLoadInProgress.
            if (SelectedTaskDefinition.Loading && SelectedTaskDefinition.TasksCount == 0L)
            {
                return true;
            }
            return TasksLoadInProgress;
        }
    }

    public int FiltersAppliedCount => FilterSet.GetAppliedFiltersCount();

    public void ResizeColumns(IEnumerable<DataGridColumn> columns, double viewportWidth)
    {
        // Max widths and the scrollbar margin are refreshed on every call, even when the method
        // then returns early because there are no columns or the user has resized them manually.
        columns.UpdateColumnsMaxWidth(viewportWidth);

        HorizontalScrollBarMargin = (this as ITasksViewModel).GetGridHorizontalScrollBarLeftMargin();

        Logger.Verbose($"#### GRID WIDTH: {viewportWidth}, SCROLLBAR MARGIN: {HorizontalScrollBarMargin}");

        if (!columns.Any())
        {
            return;
        }

        UserSettings settings = _settingsService.GetSettings();
        if (DataGridColumnsService.IsColumnsManuallyResized(settings, SelectedTaskDefinition.TaskDefinitionId, IsManaged))
        {
            return;
        }

        // skip special columns which have fixed width
        var startColumnIndex = SelectedTaskDefinition.IsUptodateVisible
            ? 1
            : 2;

        // When IsUptodateVisible is false, two leading columns are skipped and 34 is taken off the
        // viewport; otherwise only one column is skipped and the full width is used.
        var viewportWidthWithoutScroller = SelectedTaskDefinition.IsUptodateVisible
            ? viewportWidth
            : viewportWidth - 34; // width of scroller on list

        // Columns are only ever widened, never shrunk, and the check compares against the full
        // viewport. Example: viewport 1000, IsUptodateVisible true, scalable widths 200, 300 and
        // 100, so the sum is 600 and the scale is about 1.667. The first two become
        // Truncate(333.3)=333 and Truncate(500)=500, and the last takes 1000-2-833=165.
        var columnsWidth = columns.Skip(startColumnIndex).Fold(0d, (width, column) => width + column.Width.Value);
        if (viewportWidth > columnsWidth)
        {
            var scale = viewportWidthWithoutScroller / columnsWidth;
            columns
                .Skip(startColumnIndex)
                .SkipLast(1)
                .Iter(column => column.Width = Math.Truncate(column.Width.Value * scale));

            columns
                .Last()
                .Width = viewportWidthWithoutScroller - 2
                         - columns
                             .Skip(startColumnIndex)
                             .SkipLast(1)
                             .Sum(a => a.Width.Value); // calculate remaining space to make last column take all space left;
        }
    }

    /// <summary>
    /// These filter flags have no backing fields of their own; they read FilterSet directly, so
    /// replacing FilterSet changes what they return. Their setters raise only their own change and
    /// do not refresh the view.
    /// </summary>
    public bool OpenTasksFilterApplied
    {
        get
        {
            return FilterSet.Open;
        }
        set
        {
            FilterSet.Open = value;
            OnPropertyChanged(nameof(OpenTasksFilterApplied));
        }
    }

    public bool UnreadTasksFilterApplied
    {
        get
        {
            return FilterSet.Unread;
        }
        set
        {
            FilterSet.Unread = value;
            OnPropertyChanged(nameof(UnreadTasksFilterApplied));
        }
    }

    public bool NotUploadedTasksFilterApplied
    {
        get
        {
            return FilterSet.NotUploaded;
        }
        set
        {
            FilterSet.NotUploaded = value;
            OnPropertyChanged(nameof(NotUploadedTasksFilterApplied));
        }
    }

    public bool OverdueTasksFilterApplied
    {
        get
        {
            return FilterSet.Overdue;
        }
        set
        {
            FilterSet.Overdue = value;
            OnPropertyChanged(nameof(OverdueTasksFilterApplied));
        }
    }

    public bool CreateByMeTasksFilterApplied
    {
        get
        {
            return FilterSet.CreatedByMe;
        }
        set
        {
            FilterSet.CreatedByMe = value;
            OnPropertyChanged(nameof(CreateByMeTasksFilterApplied));
        }
    }

    public bool RecentTasksFilterApplied
    {
        get
        {
            return FilterSet.Recent;
        }
        set
        {
            FilterSet.Recent = value;
            OnPropertyChanged(nameof(RecentTasksFilterApplied));
        }
    }

    public bool OpenTasksFilterVisibility => !KioskMode();

    /// <summary>
    /// For the all-tasks definition, the filter is shown if any loaded definition requires a due
    /// date; otherwise the selected definition decides.
    /// </summary>
    public bool OverdueTasksFilterVisibility
    {
        get
        {
            if (SelectedTaskDefinition.IsAllTasksTD)
            {
                return TaskDefinitions.Any((td) => td.Model.RequireDueDate);
            }
            return SelectedTaskDefinition.Model.RequireDueDate;
        }
    }

    public bool CreateByMeTasksFilterVisibility
    {
        get
        {
            // For id -1, the answer is whether any loaded definition allows task creation; any
            // other id uses the selected definition's own flag.
            return SelectedTaskDefinition.TaskDefinitionId switch
            {
                -1L => TaskDefinitions.Any((ITaskDefinitionViewModel tdVM) => tdVM.Model.CreateTask),
                _ => SelectedTaskDefinition.Model.CreateTask,
            };
        }
    }

    public bool RecentTasksFilterVisibility => true;

    public bool ShowShadowForFrozenColumn
    {
        get
        {
            return _showShadowForFirstColumn;
        }
        set
        {
            _showShadowForFirstColumn = value;
            OnPropertyChanged(nameof(ShowShadowForFrozenColumn));
        }
    }

    public bool ShowHorizontalShadow
    {
        get
        {
            return _showHorizontalShadow;
        }
        set
        {
            _showHorizontalShadow = value;
            OnPropertyChanged(nameof(ShowHorizontalShadow));
        }
    }

    public double HorizontalScrollBarMargin
    {
        get
        {
            return _horizontalScrollBarMargin;
        }
        set
        {
            _horizontalScrollBarMargin = value;
            OnPropertyChanged(nameof(HorizontalScrollBarMargin));
        }
    }

    public void UpdateSortingOnViews()
    {
        // Does nothing until Tasks exists and its default view is a ListCollectionView.
        if (Tasks == null || CollectionViewSource.GetDefaultView(Tasks) is not ListCollectionView view)
        {
            return;
        }

        // Copies the current kiosk state into FilterSet before the view filters again.
        FilterSet.KioskMode = KioskMode();

        if (view.Filter is null)
        {
            // The filter is installed only once. The lambda reads the FilterSet property on each
            // call, so a later replacement of FilterSet, as in ResetTasksFilters, is still picked
            // up. Live filtering and sorting make changed items move or hide without a manual
            // refresh.
            view.Filter = (object a) => FilterTask(FilterSet, a as MyTaskViewModel, false);
            if (!view.IsLiveFiltering.GetValueOrDefault())
            {
                view.IsLiveFiltering = true;
            }
        }

        if (!view.IsLiveSorting.GetValueOrDefault())
        {
            view.IsLiveSorting = true;
        }

        var sortFieldToSet = TasksSortField == TasksSortFields.CustomProperty
            ? TasksSortFieldCustomProperty
            : TasksSortField.ToString();

        var sortDescriptions = view.SortDescriptions as INotifyCollectionChanged;
        var sortDirection = TasksSortDirection == TasksSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        // ensure we wont catch changes event
        sortDescriptions.CollectionChanged -= SortDescriptionsCollectionChanged;
        if (TasksSortField == TasksSortFields.CustomProperty)
        {
            // Marks as checked only the custom property whose title matches the chosen sort title.
            CustomProperties?.Iter(a =>
            {
                a.IsChecked = a.CustomProperty.Title == TasksSortFieldCustomPropertyTitle;
            });
        }

        // When pinning is allowed, a descending Pinned sort is kept at index 0, so pinned tasks
        // come first; when it is not, that description is removed. Without synced settings the
        // Pinned sort is left as it is.
        _userService.SyncSettings.IfSome(settings =>
        {
            if (settings.AllowPin && !view.SortDescriptions.Any(a => a.PropertyName == nameof(MyTaskViewModel.Pinned)))
            {
                view.SortDescriptions.Insert(0, new SortDescription(nameof(MyTaskViewModel.Pinned), ListSortDirection.Descending));
            }
            else if (!settings.AllowPin)
            {
                var desc = view.SortDescriptions.Find(a => a.PropertyName == nameof(MyTaskViewModel.Pinned));

                desc.IfSome(description =>
                {
                    view.SortDescriptions.Remove(description);
                });
            }
        });

        // If the wanted field and direction are missing, every non-Pinned description is removed
        // and the wanted one is appended. ToArray avoids changing the collection while enumerating
        // it. Example: with AllowPin and DueDate ascending, the result is [Pinned desc, DueDate
        // asc].
        if (!view.SortDescriptions.Any(a => a.PropertyName == sortFieldToSet && a.Direction == sortDirection))
        {
            view.SortDescriptions
                .Filter(a => a.PropertyName != nameof(MyTaskViewModel.Pinned))
                .ToArray()
                .Iter(a => view.SortDescriptions.Remove(a));

            view.SortDescriptions.Add(new SortDescription(sortFieldToSet, sortDirection));
        }

        UpdateDueDateForSorting(view);

        sortDescriptions.CollectionChanged += SortDescriptionsCollectionChanged;
        view.Refresh();
        // An empty result counts as a search miss only when a search phrase is set and the
        // refreshed view is empty.
        IsEmptySearchResult = !string.IsNullOrEmpty(_filterByTextPhrase) && view.IsEmpty;
        InvalidateAll();
    }

    public ITaskDefinitionViewModel GetTaskDefinitionViewModel
    (
      TaskDefinition model,
      IEnumerable<MyTaskStatus> statuses,
      IEnumerable<TaskDefinitionCustomProperty> customProperties,
      ITasksViewModel tasksViewModel,
      IFormViewModel formViewModel)
    {
        // One view model is kept per TaskDefinitionId. The first call builds it through the
        // factory, and later calls update that same instance in place with the new model,
        // statuses, custom properties and form, so existing references stay valid.
        return _tdViewModelsCache.AddOrUpdate(
            model.TaskDefinitionId,
            (long tdId) => _taskDefinitionFactory(model, statuses, customProperties, formViewModel),
            (tdId, tdViewModel) =>
            {
                tdViewModel.Model = model;
                tdViewModel.SetCustomProperties(customProperties);
                tdViewModel.SetStatuses(statuses);
                tdViewModel.SetFormViewModel(formViewModel);
                return tdViewModel;
            });
    }

    /// <summary>
    /// Changing IsCardView does not switch the page by itself; this method must be called
    /// afterwards for CurrentPage to follow.
    /// </summary>
    public void SetCurrentPage()
    {
        CurrentPage = IsCardView ? CardViewPage : TableViewPage;
    }

    public IPage CurrentPage
    {
        get => _currentPage;
        private set
        {
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }
    public bool IsCardView
    {
        get
        {
            return _isCardView;
        }
        set
        {
            _isCardView = value;
            InvalidateAll();
        }
    }

    public bool SwitchToCardViewEnabled => !IsCardView;

    public bool SwitchToTableViewEnabled => IsCardView;

    public TasksSortFields TasksSortField
    {
        get
        {
            return _tasksSortField;
        }
        set
        {
            _tasksSortField = value;
            OnPropertyChanged(nameof(TasksSortField));
        }
    }

    public string TasksSortFieldCustomProperty
    {
        get
        {
            return _tasksSortFieldCustomProperty;
        }
        set
        {
            _tasksSortFieldCustomProperty = value;
            if (TaskDefinitionFilterViewModel != null && !string.IsNullOrEmpty(value))
            {
                // The index is read from between square brackets. For example "X[2]" splits into
                // "X", "2" and "", and Skip(1) gives "2", so the title becomes that of the third
                // custom property in ascending Id order. Text that is not a number, or an index
                // out of range, leaves the title unchanged. Nothing is parsed while
                // TaskDefinitionFilterViewModel is null or the value is empty.
                value.Split(new char[2] { '[', ']' })
                    .Skip(1)
                    .HeadOrNone()
                    .IfSome(textIndex =>
                    {
                        if (int.TryParse(textIndex, out var index) && index >= 0 && index < CustomProperties.Count)
                        {
                            TasksSortFieldCustomPropertyTitle = CustomProperties
                                .OrderBy(a => a.CustomProperty.Id)
                                .ToArray()
                                .ElementAt(index)
                                .CustomProperty.Title;
                        }
                    });
            }
            OnPropertyChanged(nameof(TasksSortFieldCustomProperty));
        }
    }

    public string TasksSortFieldCustomPropertyTitle
    {
        get
        {
            return _tasksSortFieldCustomPropertyTitle;
        }
        set
        {
            _tasksSortFieldCustomPropertyTitle = value;
            OnPropertyChanged(nameof(TasksSortFieldCustomPropertyTitle));
        }
    }

    public bool IsAscendingSorting => TasksSortDirection == TasksSortDirection.Ascending;

    public bool IsDescendingSorting => TasksSortDirection == TasksSortDirection.Descending;

    public TasksSortDirection TasksSortDirection
    {
        get
        {
            return _tasksSortDirection;
        }
        set
        {
            // Re-applies sorting at once. The TasksSortField setter does not, so a change of field
            // takes effect on the next UpdateSortingOnViews call.
            _tasksSortDirection = value;
            OnPropertyChanged(nameof(TasksSortDirection));
            UpdateSortingOnViews();
        }
    }

    public bool TaskDetailsViewVisible
    {
        get
        {
            return _taskDetailsViewVisible;
        }
        set
        {
            // The command is logged only on an actual change of value.
            if (Logger is not null && _taskDetailsViewVisible != value)
            {
                Logger?.Information("[UI] executing command: {command}",
                    value ? UICommands.TasksOpenTaskDetailsView : UICommands.TasksCloseTaskDetailsView);
            }
            _taskDetailsViewVisible = value;
            // Opening the details switches the app state to Task, unless the app is on voting.
            // Closing them leaves the state as it is.
            if (value && !_navigationService.AppIsOnVoting())
            {
                _navigationService.CurrentAppState = AppState.Task;
            }
            OnPropertyChanged(nameof(TaskDetailsViewVisible));
            OnPropertyChanged(nameof(OldTaskDetailsViewVisible));
            OnPropertyChanged(nameof(NewTaskDetailsViewVisible));
        }
    }

    /// <summary>
    /// The feature flag decides which details view is shown; both are false while the details are
    /// hidden.
    /// </summary>
    public bool OldTaskDetailsViewVisible => TaskDetailsViewVisible && !_featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398);

    public bool NewTaskDetailsViewVisible => TaskDetailsViewVisible && _featureService.IsFeatureAvaiable(AppFeatures.task_details_Windows_opx398);

    public bool IsManaged => false;

    /// <summary>
    /// Same test as KioskMode.
    /// </summary>
    public bool HideCompleted => _userService.SyncSettings.Match(
                                            a => a.HideCompleted,
                                            () => false);

    public bool IsShowHideClosedTasksButtonVisible => !HideCompleted;

    public ITaskViewModel SelectedTask
    {
        get
        {
            return _selectedTask;
        }
        set
        {
            // The field is set and the change raised synchronously, and the rest runs later
            // through the UI invoke. The lambda reads _selectedTask when it runs, so if the
            // selection changes again before then, it acts on the newer value.
            _selectedTask = value;
            OnPropertyChanged(nameof(SelectedTask));
            this.UIInvokeAsync(async () =>
            {
                if (_selectedTask != null)
                {
                    try
                    {
                        // After marking the task as read, sorting is re-applied because filters
                        // and live sorting may depend on the read state. Failures are logged and
                        // not rethrown, so the selection stays in place.
                        await _taskService.MarkTaskAsReaded((_selectedTask as MyTaskViewModel).Model);
                        UpdateSortingOnViews();
                        _selectedTask.InvalidateAll();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("An error occured when marking task as read: " + ex.Message + " - " + ex.StackTrace);
                    }
                }
                else
                {
                    // A null selection closes the details view.
                    TaskDetailsViewVisible = false;
                }
            });
        }
    }
}
