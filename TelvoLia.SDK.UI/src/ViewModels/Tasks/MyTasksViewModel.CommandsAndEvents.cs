/*
 * Command handlers and event-bus handlers for the personal task list view model. Quick-filter
 * toggles flip a flag, re-run UpdateSortingOnViews and raise a change for the derived
 * FiltersAppliedCount. View mode, sort field and sort direction changes update the property first,
 * then read settings, save a copy with only the changed fields replaced, and finally refresh the
 * views. When a sync finishes, task definitions and then content are reloaded before the views are
 * invalidated. Card navigation moves SelectedTask by its index within CardViewPage. Selection
 * helpers copy AllTasksSelected onto every task that matches the selected definition and is not
 * filtered out.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Extensions;


namespace TelvoLia.SDK.UI.ViewModels.Tasks;

public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel, ISearchable
{
    
    // Summary:
    //     Gets a value indicating whether the mass operation to tasks are allowed.
    //
    // Value:
    //     true if the single operation button should be used; otherwise, false.
    public bool SelectAllCommandAvailable => !_syncService.IsSyncInProgress && Tasks.Filter(task => !task.IsFilteredOut).Any();
    
    // Summary:
    //     Gets a value indicating whether the quick filters are visible.
    //
    // Value:
    //     true if the quick filters are visible; otherwise, false.
    public bool IsTaskQuickFiltersEnabled => ((ITasksViewModel)this).IsTaskQuickFiltersEnabled(_interopService, _syncService);
    /// <summary>
    /// Enabled only while the details view is shown and the selected task has a predecessor on the
    /// card page; an index of 0 disables it.
    /// </summary>
    public bool NavigateLeftCommandEnabled => TaskDetailsViewVisible && CardViewPage.GetTaskIndex(SelectedTask) > 0;
    /// <summary>
    /// The last index disables it: with Count 5 and the task at index 4, 4 &lt; 4 is false.
    /// </summary>
    public bool NavigateRightCommandEnabled => TaskDetailsViewVisible && CardViewPage.GetTaskIndex(SelectedTask) < CardViewPage.Count - 1;
    /// <summary>
    /// A null CardViewPage yields None instead of throwing.
    /// </summary>
    public Option<ItemCollection> CardViewItems => CardViewPage?.Items ?? Option<ItemCollection>.None;

    /// <summary>
    /// The reference width of a fixed ten-character string is measured once for the type, not once
    /// per instance.
    /// </summary>
    static MyTasksViewModel() => _gridColumnMeasureWidth = GetStringWidth("WWWWWWWWWW");

    /// <summary>
    /// Returns (loaded tasks of the selected definition, available count stored in settings,
    /// scrolled-to-end flag). With AvailableItems {7: 120}, definition 7 selected and 30 of its
    /// tasks loaded, the result is (30, 120, flag). If AvailableItems is null or has no entry for
    /// the id, both counts become 0.
    /// </summary>
    private (long, long, bool) GetTasksCountState()
    {
        var count = SelectedTaskDefinition == AllTasksTD
            ? Tasks.Count
            : Tasks.Count(task => task.TaskDefinitionId == SelectedTaskDefinition.TaskDefinitionId);
        var settings = _settingsService.GetSettings();
        return settings.AvailableItems?.TryGetValue(SelectedTaskDefinition.TaskDefinitionId, out var available) ?? false
            ? (count, available, ViewScroledToEnd)
            : (0, 0, ViewScroledToEnd);
    }

    private bool IsTaskOfSelectedDefinition(ITaskViewModel task) => task.TaskDefinitionId == SelectedTaskDefinition.TaskDefinitionId;
    /// <summary>
    /// Replaces the backing field with a new empty collection and returns that same instance.
    /// </summary>
    private ThreadSafeObservableCollection<ITaskViewModel> CreateTasksCollection() => _tasks = [];

    private void OnResponseListUpdated(ResponseListUpdated @event) => InvalidateAll();
    private void SwitchToMyTasks() => EventBus.Publish(new SwitchToMyTasksRequested());
    private void SwitchToTeamTasks() => EventBus.Publish(new SwitchToTeamTasksRequested());

    private async void ToggleViewMode(bool parameter)
    {
        // The mode flag is set before the settings await, so bindings switch right away. The
        // self-assignment on the next line runs the property's setter again under the new mode.
        IsCardView = parameter;
        TasksSortFieldCustomProperty = TasksSortFieldCustomProperty;
        
        var settings = await _settingsService.GetSettingsAsync();
        await _settingsService.UpdateSettings(settings with
        {
            TaskCardViewActive = IsCardView,
            TasksSortField = TasksSortField,
            TasksSortFieldCustomProperty = TasksSortFieldCustomProperty,
            TasksSortDirection = TasksSortDirection
        });
        SetCurrentPage();
        UpdateSortingOnViews();

        // This instance ignores its own event, because ShouldHandleViewModeToggled rejects events
        // whose mode already equals IsCardView.
        EventBus.Publish(new ViewModeToggled(parameter));
    }

    private async void ChangeSortField(TasksSortFields sortField)
    {
        TasksSortField = sortField;
        // The custom property is saved with the field, so both sort keys stay consistent after a
        // reload.
        var settings = await _settingsService.GetSettingsAsync();
        await _settingsService.UpdateSettings(settings with
        {
            TasksSortField = TasksSortField,
            TasksSortFieldCustomProperty = TasksSortFieldCustomProperty
        });
            UpdateSortingOnViews();
    }
    
    private async void ChangeSortDirection(TasksSortDirection sortDirection)
    {
        TasksSortDirection = sortDirection;
        
        var settings = await _settingsService.GetSettingsAsync();
        // Only the direction is replaced in the saved settings copy; all other settings keep their
        // stored values.
        await _settingsService.UpdateSettings(settings with {TasksSortDirection = TasksSortDirection});
        UpdateSortingOnViews();
    }

    private void CloseDetails() => this.CloseTaskDetails();

    private void ToggleOpenTasksFilter()
    {
        // FiltersAppliedCount is derived from the filter flags, so its change is raised by hand
        // after the views are re-sorted. The other toggles below follow the same three steps.
        OpenTasksFilterApplied = !OpenTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }

    private void ToggleUnreadTasksFilter()
    {
        UnreadTasksFilterApplied = !UnreadTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }
    private void ToggleNotUploadedTasksFilter()
    {
        NotUploadedTasksFilterApplied = !NotUploadedTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }
    
    private void ToggleOverdueTasksFilter()
    {
        OverdueTasksFilterApplied = !OverdueTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }
    
    private void ToggleRecentTasksFilter()
    {
        RecentTasksFilterApplied = !RecentTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }

    private void ToggleCreatedByMeTasksFilter()
    {
        CreateByMeTasksFilterApplied = !CreateByMeTasksFilterApplied;
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(FiltersAppliedCount));
    }

    private async void OpenFiltersDialog()
    {
        // Two sets are built: one carrying the current filter values and a fresh one that skips
        // existing filters. The current values are merged into the fresh set, which then backs the
        // dialog. If either fetch fails, the second Match branch does nothing and no dialog opens.
        var filtersSetProvider = new MyTaskFilterSetProvider(this, _featureService);

        var currentFilterSetResult = await filtersSetProvider.GetFilterSet(skipExistingFilters: false);
        
        await currentFilterSetResult.Match(
            async currentFilterSet =>
            {
                var actualFilterSetResult = await filtersSetProvider.GetFilterSet(skipExistingFilters: true);
                
                actualFilterSetResult.Match(actualFilterSet =>
                    {
                        currentFilterSet.Filters?.Iter(filter => filter.MergeFilterValuesTo(actualFilterSet.Filters));

                        var vm = _tasksFilterVMFactory(_tasksFilterSetService, actualFilterSet);

                        // Filters are applied only when the dialog returns true; a cancel leaves
                        // the current filters as they are.
                        if (_domainDialogService.ShowFiltersDialog(vm, true))
                            ApplyFilters(vm);
                    },
                    _ => { });
            },
            _ => Task.CompletedTask);
    }

    private void NavigateLeft()
    {
        // Re-checking the enabled state keeps a stale command invocation from moving before the
        // first card.
        if (NavigateLeftCommandEnabled)
        {
            SelectedTask = CardViewPage.GetItem(CardViewPage.GetTaskIndex(SelectedTask) - 1) as ITaskViewModel;
        }
    }

    private void NavigateRight()
    {
        // Same guard at the other end: the last card cannot advance.
        if(NavigateRightCommandEnabled)
        {
            SelectedTask = CardViewPage.GetItem(CardViewPage.GetTaskIndex(SelectedTask) + 1) as ITaskViewModel;
        }
    }

    /// <summary>
    /// Uses the same predicate as IsSelectableTask. An id of -1 on the selected definition matches
    /// every task. Assigning AllTasksSelected means this both selects and deselects.
    /// </summary>
    private void ApplySelectAll() => Tasks.Filter(task => (SelectedTaskDefinition.TaskDefinitionId == -1 ||
                                                          SelectedTaskDefinition.TaskDefinitionId == task.TaskDefinitionId) &&
                                                         !task.IsFilteredOut)
                                        .Iter(task => task.IsSelected = AllTasksSelected);

    private bool IsSelectableTask(ITaskViewModel task) => (SelectedTaskDefinition.TaskDefinitionId == -1 ||
                                                          SelectedTaskDefinition.TaskDefinitionId == task.TaskDefinitionId) &&
                                                         !task.IsFilteredOut;

    private void SetTaskSelection(ITaskViewModel task) => task.IsSelected = AllTasksSelected;
    
    // Summary:
    //     Handles the changing of the toggle selections button.
    private void SelectAllTasks()
    {
        // Acts only when not everything is selected yet. The flag is set before the toggle command
        // runs, so the command applies true to the tasks.
        if (!AllTasksSelected)
        {
            AllTasksSelected = true;
            ToggleSelectAllCommand.Execute(this);
        }
    }

    // Summary:
    //     Called when SyncStateChanged event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private async Task OnSyncStateChanged(SyncStateChanged @event)
    {
        // Reloading happens only after sync has ended, and definitions load before content. After
        // ConfigureAwait(false), the rest of the method may continue off the UI thread.
        if (!_syncService.IsSyncInProgress)
        {
            await StartLoadTaskDefinitions();
            await LoadContentAsync(Option<long>.None, Option<SelectedTaskContext>.None).ConfigureAwait(false);
        }
        UpdateSortingOnViews();
        OnPropertyChanged(nameof(IsShowHideClosedTasksButtonVisible));
        InvalidateAll();
        TaskDefinitions.Iter(td => td.InvalidateAll());
        // Filters are rebuilt only on a successful sync; failed or other states just refresh the
        // views.
        if (@event.State == SyncState.Succeeded)
        {
            await RebuildFilters();
        }
    }
    
    // Summary:
    //     Called when ShowRecentTasksRequested event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnShowRecentTasksRequested(ShowRecentTasksRequested @event) => ShowRecent();
    

    // Summary:
    //     Called when TaskUnSelected event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnTaskUnSelected(TaskUnSelected @event) => AllTasksSelected = false;

    // Summary:
    //     Called when TasksViewStateChanged event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnTasksViewStateChanged(TasksViewStateChanged @event) => IsTeamTasksSelected = @event.TeamTasksSelected;

    // Summary:
    //     Called when ViewModeToggled event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnViewModeToggled(ViewModeToggled @event) => IsCardView = @event.CardViewActive;

    // Summary:
    //     Checks whether ViewModeToggled event should be handled.
    //
    // Args:
    //   event:
    //     The event to handle.
    private bool ShouldHandleViewModeToggled(ViewModeToggled @event) => IsCardView != @event.CardViewActive;

    // Summary:
    //     Called when TaskStatusChanged event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnTaskStatusChanged(TaskStatusChanged @event) => UpdateSortingOnViews();

    // Summary:
    //     Called when LanguageChanged event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnLanguageChanged(LanguageChanged @event) => this.UIInvokeAsync(async () =>
    {
        // The label is refreshed before the reload. An id of -1 maps to None, so the all-tasks
        // entry reloads without a definition id.
        AllTasksTD.Model.Title = GetAllTasksTDLabel();
        await LoadContentAsync(SelectedTaskDefinition.TaskDefinitionId == -1 ? Option<long>.None : SelectedTaskDefinition.TaskDefinitionId, Option<SelectedTaskContext>.None);
    });
    
    private async Task ReloadWithLanguage()
    {
        // Same steps as the language handler, but awaited directly by the caller instead of being
        // posted through UIInvokeAsync.
        AllTasksTD.Model.Title = GetAllTasksTDLabel();
        await LoadContentAsync(SelectedTaskDefinition.TaskDefinitionId == -1 ? Option<long>.None : SelectedTaskDefinition.TaskDefinitionId, Option<SelectedTaskContext>.None);
    }

    // Summary:
    //     Called when TasksViewScrollStateChanged event is raised.
    //
    // Args:
    //   event:
    //     The event to handle.
    private void OnTasksViewScrollStateChanged(TasksViewScrollStateChanged @event) => ViewScroledToEnd = @event.ScrolledToEnd;
    private async Task OnTabsMetadataLoaded(TabsMetadataLoaded @event)
    {
        // Sync settings are loaded before the label is recomputed.
        await _userService.LoadSyncSettings();
        AllTasksTD.Model.Title = GetAllTasksTDLabel();
    }
    
    private void SubscribeToMainWindowStateChanged()
    {
        // When the window returns to Normal, the width is nudged up and back by one to force a
        // layout pass, then the view is invalidated. The handler is kept only in a local, so every
        // call adds another subscription.
        var mainWindowStateChangeWorkaround = new EventHandler((sender, args) =>
        {
            if (Application.Current.MainWindow.WindowState == WindowState.Normal)
            {
                Application.Current.MainWindow.Width += 1;
                Application.Current.MainWindow.Width -= 1;
                InvalidateAll();
            }
        });		
        Application.Current.MainWindow.StateChanged += mainWindowStateChangeWorkaround;
    }
    
    private void OnMainWindowStateChanged(object sender, EventArgs args)
    {
        // Same logic as the lambda above, as a named method that can be used with both += and -=.
        if (Application.Current.MainWindow.WindowState == WindowState.Normal)
        {
            Application.Current.MainWindow.Width += 1;
            Application.Current.MainWindow.Width -= 1;
            InvalidateAll();
        }
    }

    /// <summary>
    /// The exception argument is ignored; the result depends only on the Managed flag of the
    /// selected definition.
    /// </summary>
    private bool IsSelectedTaskDefinitionManaged(Exception exception) => SelectedTaskDefinition.Model.Managed;
    /// <summary>
    /// The task argument is ignored; the dialog opens without a preset date.
    /// </summary>
    private Option<DateTime> ShowChangeDueDateDialog(ITaskViewModel firstTask) => _domainDialogService.ShowChangeDueDateDialog();
    private object GetIsCardView() => IsCardView;
    private object GetOpenFilterSet() => FilterSet.Open;
    
    private void SelectSortCustomProperty(string textIndex)
    {
        // Non-numeric or out-of-range text is ignored. The index counts properties ordered by id,
        // so "2" with five properties picks the title of the third lowest id.
        if (int.TryParse(textIndex, out var index) && index >= 0 && index < CustomProperties.Count)
            TasksSortFieldCustomPropertyTitle = CustomProperties.OrderBy(property => property.CustomProperty.Id).ToArray()[index].CustomProperty.Title;
    }
    
    private async Task MarkSelectedTaskAsRead()
    {
        // With no selected task, the details view is hidden instead.
        if (_selectedTask != null)
        {
            try
            {
                await _taskService.MarkTaskAsReaded((_selectedTask as MyTaskViewModel).Model);
                UpdateSortingOnViews();
                _selectedTask.InvalidateAll();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the sort and invalidate steps above are
                // skipped for that attempt.
                Logger.Error($"An error occured when marking task as read: {ex.Message} - {ex.StackTrace}");
            }
        }
        else
        {
            TaskDetailsViewVisible = false;
        }
    }
    
    private void RefreshTDCustomProperties()
    {
        SetTDCustomProperties();
    }

    private void UpdateTableView()
    {
        // Sorting and column resizing run through UIInvoke. The margin and frozen column count
        // below are set in the caller's context.
        UIInvoke(() =>
        {
            TableViewPage.UpdateSorting();
            ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth);
        });

        HorizontalScrollBarMargin = ((ITasksViewModel)this).GetGridHorizontalScrollBarLeftMargin();
        TableViewPage.FrozenColumnCount = ((ITasksViewModel)this).CalculateFrozenColumnsCount();
    }

    private void UpdateTableSorting()
    {
        TableViewPage.UpdateSorting();
        ResizeColumns(TableViewPage.Columns, TableViewPage.GridActualWidth);
    }
    
    private async Task<ITaskDefinitionViewModel> CreateTaskDefinitionViewModel(TaskDefinition _)
    {
        try
        {
            // Custom properties, statuses and the form view model are fetched one after another,
            // all under the view model's CancellationToken. The catch rethrows the exception
            // unchanged.
            var customProperties = await _tasksService.GetTaskDefinitionCustomProperties(_.TaskDefinitionId, CancellationToken);
            var statuses = await _tasksService.GetTaskDefinitionStatuses(_.TaskDefinitionId, CancellationToken);
            var formVM = await GetFormViewModel(_);
            return GetTaskDefinitionViewModel(_, statuses, customProperties, this, formVM); 
        }
        catch (Exception)
        {
            throw;
        }
    }

    private ITaskDefinitionViewModel GetAllTasksTD() => AllTasksTD;

    /// <summary>
    /// FindResource throws if the key is missing, and the as-cast yields null if the resource is
    /// not a Style.
    /// </summary>
    private Style GetCellStyle() => TableViewPage.FindResource("CellStyle") as Style;

    private Style GetSelectorCellStyle() => TableViewPage.FindResource("SelectorCellStyle") as Style;
    
    private async Task<(long, string)> GetTaskDefinitionAssignee(ITaskDefinitionViewModel td)
    {
        var settings = _userService.SyncSettings;
        // A contact id of 0 is used when no sync settings are loaded.
        string assigneeName = await GetAssigneeNameFormatted(settings.Match(syncSettings => syncSettings.ContactId, () => 0L), td.Model);
        // Pairs the definition id with the formatted assignee name.
        return (td.TaskDefinitionId, assigneeName);
    }

    private void RefreshSorting() => UpdateSortingOnViews();

    private IFormViewModel CreateFormViewModel(Form form) => _viewModelService.GetFormViewModel(form, false, false);
}
