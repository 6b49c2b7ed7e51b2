/*
 * Defines the view model behind the task list screen. It holds the loaded tasks and task
 * definitions, the grid columns and card view, sorting settings, quick filters exposed as Applied
 * flags with matching visibility flags, and selection and bulk action state. Commands cover view
 * switching, navigation, sorting, filter toggles and select-all. Two methods with bodies work out
 * the grid's frozen-column count and the scroll bar's left margin from SelectedTaskDefinition and
 * Columns, and a third extends or trims a contiguous selection across CardViewItems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITasksViewModel : IViewModelBase
{
	ITaskDefinitionViewModel AllTasksTD { get; set; }
    ObservableCollection<DataGridColumn> Columns { get; }
    IPage CurrentPage { get; }
    bool NoInternetConnection { get; }
    bool AllTasksSelected { get; set; }
    bool SelectAllCommandAvailable { get; }
    bool AllTasksSelectionInProgress { get; set; }
    string TasksLabel { get; }
    string MyTasksTabLabel { get; }
    string TeamTasksTabLabel { get; }
    ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomProperties { get; }
    ObservableCollection<ITaskDefinitionCustomPropertyViewModel> CustomPropertiesForCardView { get; }
    int FiltersAppliedCount { get; }
    IFiltersSet FilterSet { get; }
    bool ShowNoTasksMessage { get; }
    string NoTasksAvailableMessage { get; }
    bool HideCompleted { get; }
    bool IsAscendingSorting { get; }
    bool IsCardView { get; set; }
    bool IsDescendingSorting { get; }
    bool IsManaged { get; }
    bool SortByTDVisible { get; }
    bool IsShowHideClosedTasksButtonVisible { get; }
    bool NotUploadedTasksFilterApplied { get; set; }
    bool OpenTasksFilterApplied { get; set; }
    bool OpenTasksFilterVisibility { get; }
    bool UnreadTasksFilterVisible { get; }
    bool NotUploadedTasksFilterVisible { get; }
    bool OverdueTasksFilterApplied { get; set; }
    bool OverdueTasksFilterVisibility { get; }
    bool UnassignedTasksFilterApplied { get; set; }
    bool UnassignedTasksFilterVisibility { get; }
    bool AssignedToMeTasksFilterApplied { get; set; }
    bool CreateByMeTasksFilterApplied { get; set; }
    bool RecentTasksFilterApplied { get; set; }
    bool AssignedToMeTasksFilterVisibility { get; }
    bool AssignedToOthersTasksFilterApplied { get; set; }
    bool AssignedToOthersTasksFilterVisibility { get; }
    bool CreateByMeTasksFilterVisibility { get; }
    bool RecentTasksFilterVisibility { get; }
    bool PlaceholderVisible { get; }
    ITaskViewModel SelectedTask { get; set; }
    IBulkActionsViewModel BulkActionsViewModel { get; }
    ITaskDefinitionViewModel SelectedTaskDefinition { get; set; }
    bool SwitchToCardViewEnabled { get; }
    bool SwitchToTableViewEnabled { get; }
    ITaskDefinitionViewModel TaskDefinitionFilterViewModel { get; }
    ObservableCollection<ITaskDefinitionViewModel> TaskDefinitions { get; }
    bool TaskDetailsViewVisible { get; set; }
    bool OldTaskDetailsViewVisible { get; }
    bool NewTaskDetailsViewVisible { get; }
    ObservableCollection<ITaskViewModel> Tasks { get; }
    IGetMoreViewModel GetMoreViewModel { get; }
    bool ViewScroledToEnd { get; }
    /// <summary>
    /// Starts from 2 frozen columns when the selected definition's IsUptodateVisible is true and 3
    /// otherwise, then drops one when bulk actions are unavailable, so the result ranges from 1 to
    /// 3. Example: IsUptodateVisible false and BulkActionsFeatureAvailable false give 3 - 1 = 2.
    /// SelectedTaskDefinition must be set before calling.
    /// </summary>
    public int CalculateFrozenColumnsCount() =>
		(SelectedTaskDefinition.IsUptodateVisible ? 2 : 3)
		- (!BulkActionsFeatureAvailable ? 1:0);
    /// <summary>
    /// Range selection over the card view: a target inside the current selected span trims the
    /// selection so it ends at the target, and a target outside the span extends it to cover the
    /// target. Does nothing while CardViewItems is None.
    /// </summary>
    public void PerformMassSelection(ITaskViewModel target)
    {
        CardViewItems.IfSome(
            items =>
            {
                // Every item must be an ITaskViewModel, otherwise Cast throws when ToArray
                // enumerates it.
                var tasks = items.Cast<ITaskViewModel>().ToArray();
                
                // Indices of selected tasks in ascending order, so Head is the lowest and Last the
                // highest selected index. Example: selections at positions 2 and 5 give [2, 5].
                var tasksToSelectIndices = tasks.Map((index, task) => task.IsSelected ? Some(index) : None).Somes().ToArray();
                var targetIndex = items.IndexOf(target);
                
                // The target lies within the selected span, from the first to the last selected
                // index inclusive.
                if (tasksToSelectIndices.Any()
                    && tasksToSelectIndices.Head() <= targetIndex
                    && tasksToSelectIndices.Last() >= targetIndex)
                {
                    // Only selected indices after the target are cleared, by setting IsSelected
                    // directly instead of through a command. Example: selected [2, 5] with target
                    // 4 clears 5 and keeps 2; index 3 stays unselected in this branch.
                    tasksToSelectIndices
                        .Filter(index => index > targetIndex)
                        .Iter(index => tasks[index].IsSelected = false);
                    
                    // Returning here stops the growth loop below from running after a trim.
                    return;
                }

                // Otherwise grow the span to include the target. If nothing is selected, the
                // span is just the target.
                var from = !tasksToSelectIndices.Any() || targetIndex < tasksToSelectIndices.Head() ? targetIndex : tasksToSelectIndices.Head();
                // Example: selected [2] and target 6 give from 2 and to 6; selected [4, 5] and
                // target 1 give from 1 and to 5.
                var to = !tasksToSelectIndices.Any() || targetIndex > tasksToSelectIndices.Last() ? targetIndex : tasksToSelectIndices.Last();

                // Bounds are inclusive, so both the target and the existing ends of the span are
                // visited.
                for (var index = from; index <= to; index++)
                {
                    // Already selected tasks are skipped, so SelectTaskCommand runs only for tasks
                    // not yet selected.
                    if(!tasks[index].IsSelected)
                        tasks[index].SelectTaskCommand.Execute(tasks[index]);
                }
            });
    }
    /// <summary>
    /// None makes PerformMassSelection a no-op.
    /// </summary>
    LanguageExt.Option<ItemCollection> CardViewItems { get; }
    bool TasksLoadInProgress { get; set; }
    TasksSortDirection TasksSortDirection { get; set; }
    TasksSortFields TasksSortField { get; set; }
    string TasksSortFieldCustomProperty { get; set; }
    long TasksSortFieldCustomPropertyId { get; set; }
    string TasksSortFieldCustomPropertyTitle { get; set; }
    bool UnreadTasksFilterApplied { get; set; }
    bool UploadActionIsInToolbarOverflow { get; set; }
    bool ChangeDueDateActionIsInToolbarOverflow { get; set; }
    bool ChangeStatusActionIsInToolbarOverflow { get; set; }
    bool UnassignActionIsInToolbarOverflow { get; set; }
    bool CanUserReorderGridColumns { get; }
    SemaphoreSlim TDLoadSemaphore { get; }
    bool ShowShadowForFrozenColumn { get; set; }
    bool ShowHorizontalShadow { get; set; }
    double HorizontalScrollBarMargin { get; set; }
    /// <summary>
    /// Returns the combined width of the leading columns, so the scroll bar starts after them:
    /// columns 0 and 1 always, and column 2 only when IsUptodateVisible and IsManaged are both
    /// false. Example: widths 40, 200 and 120 give 360, or 240 when IsManaged is true. Returns 0
    /// when Columns is null; otherwise Columns needs at least two entries, three when the third is
    /// counted, and SelectedTaskDefinition must be set.
    /// </summary>
    public double GetGridHorizontalScrollBarLeftMargin()
    {
        if (Columns == null)
            return 0;
        
        var frozenColumnsVisible = !SelectedTaskDefinition.IsUptodateVisible && !IsManaged;

        return Columns[0].ActualWidth
            + Columns[1].ActualWidth
            + (frozenColumnsVisible ? Columns[2].ActualWidth : 0);
    }
    bool BulkActionsFeatureAvailable { get; }

    void BindTaskViewModelEvents(ITaskViewModel newTaskVm);
    void ClearSelection();
    void SetDefaultSorting();
    void ShowRecent();

    ITaskDefinitionViewModel GetTaskDefinitionViewModel(TaskDefinition model, IEnumerable<MyTaskStatus> statuses,
        IEnumerable<TaskDefinitionCustomProperty> customProperties, ITasksViewModel tasksViewModel,
        Forms.IFormViewModel formViewModel);

    Task LoadContentAsync(
        Option<long> taskDefinitionId,
        Option<SelectedTaskContext> selectedTaskToKeep);

    void ResetTasksFilters(bool openFilterApplied = true);
    void SelectTaskWithoutOpenTaskDetails(ITaskViewModel task);
    void SetSortingProperties(CollectionView view);
    Task SetSelectedTaskDefinition(ITaskDefinitionViewModel taskDefinitionViewModel, bool startLoadingImmediatly);
    void SetSortingFieldAndDirection(TasksSortFields sortField, TasksSortDirection direction, Option<string> customProperty);
    Task StartLoadTaskDefinitions();
    void UpdateSortingOnViews();
    void ResizeColumns(IEnumerable<DataGridColumn> columns, double viewportWidth);
    bool FilterTask(IFiltersSet filterSet, ITaskViewModel task, bool ommitTDFilter = false);
    void ResetQuickFilters();

    ICommand CloseTaskDetailsViewCommand { get; }
    ICommand ChangeSortFieldCommand { get; }
    ICommand ChangeSortDirectionCommand { get; }
    ICommand ToggleViewCommand { get; }
    ICommand NavigateLeftCommand { get; }
    ICommand NavigateRightCommand { get; }
    bool NavigateLeftCommandEnabled { get; }
    bool NavigateRightCommandEnabled { get; }
    ICommand ToggleOpenTasksFilterCommand { get; }
    ICommand ToggleUnreadTasksFilterCommand { get; }
    ICommand ToggleNotUploadedTasksFilterCommand { get; }
    ICommand ToggleUnassignedTasksFilterCommand { get; }
    ICommand ToggleAssignedToMeTasksFilterCommand { get; }
    ICommand ToggleAssignedToOthersTasksFilterCommand { get; }
    ICommand ToggleOverdueTasksFilterCommand { get; }
    ICommand ToggleRecentTasksFilterCommand { get; }

    ICommand ToggleCreatedByMeTasksFilterCommand { get; }
    ICommand OpenFiltersDialogCommand { get; }
    ICommand ToggleSelectAllCommand { get; }
    ICommand SelectAllCommand { get; }
    
    ICommand SwitchToTeamTasksCommand { get; }
    ICommand SwitchToMyTasksCommand { get; }
    
    bool IsTeamTasksSelected { get; }
    bool IsTaskQuickFiltersEnabled { get; }
}
