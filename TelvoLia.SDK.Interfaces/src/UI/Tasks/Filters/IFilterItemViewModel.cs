/*
 * A set of task filters: Filters holds the individual filter view models, FilterSet is the set
 * they belong to, and the toggle commands switch predefined filters such as open, unread, overdue
 * or assigned-to-me tasks.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

public interface IFilterItemViewModel : IViewModelBase
{
    bool IsManaged { get; }
    ObservableCollection<ITaskFilterViewModelBase> Filters { get; }
    IFiltersSet FilterSet { get; set; }

    event EventHandler ClearAllFilter;
    public void ClearAll();
    /// <summary>
    /// skipEmptyValues defaults to true, so a caller that also wants filters with no value must
    /// pass false explicitly.
    /// </summary>
    IAbstractTaskFilter[] GetFilters(bool skipEmptyValues = true);

    ICommand ToggleOpenTasksFilterCommand { get; }
    ICommand ToggleUnreadTasksFilterCommand { get; }
    ICommand ToggleNotUploadedTasksFilterCommand { get; }
    ICommand ToggleOverdueTasksFilterCommand { get; }
    ICommand ToggleUnassignedTasksFilterCommand { get; }
    ICommand ToggleAssignedToMeTasksFilterCommand { get; }
    ICommand ToggleAssignedToOthersTasksFilterCommand { get; }
    ICommand ToggleCreatedByMeTasksFilterCommand { get; }
    ICommand ToggleRecentTasksFilterCommand { get; }
    ICommand ClearFilterCommand { get; }
}
