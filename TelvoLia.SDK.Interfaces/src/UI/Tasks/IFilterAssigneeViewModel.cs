/*
 * Assignee filter dialog over a contact manager model and view: per-column filters narrow the
 * assignees, and the counts before and after filtering feed the shown count text.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IFilterAssigneeViewModel : IViewModelBase
{
    bool IsLoading { get; }

    long ContactManagerModelId { get; }
    long ContactManagerViewId { get; }
    IDictionary<long, BaseType> ContactManagerColumnTypes { get; }
    long FilteredAssigneeCount { get; }
    ObservableCollection<IFilterViewModel> Filters { get; }
    string FormattedAssigneeCountText { get; }
    long InitialAssigneeCount { get; set; }
    bool IsClearButtonEnabled { get; }
    bool IsApplyButtonEnabled { get; }
    long TaskDefinitionId { get; }

    /// <summary>
    /// CancelFilterChanges and SaveFilterState are the pair for dropping or keeping edits made in
    /// the dialog.
    /// </summary>
    void CancelFilterChanges();
    void SaveFilterState();
    /// <summary>
    /// The column id defaults to -1 when no column is given.
    /// </summary>
    Task StartLoadContent(long columnIdToLeaveUnchanged = -1);

    ICommand ClearAllFiltersCommand { get; }
}
