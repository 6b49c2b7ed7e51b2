/*
 * Reassign dialog listing candidate assignees for a task definition, narrowed by a text filter and
 * optional contact manager filters; as an Autofac ILifetimeScope it can also resolve components.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IReassignTaskViewModel : IViewModelBase, ILifetimeScope
{
    string AppliedFiltersText { get; }
    ObservableCollection<IAssigneeViewModel> Assignees { get; }
    bool CMHasFilters { get; }
    long ContactManagerModelId { get; }
    long ContactManagerViewId { get; }
    IAssigneeViewModel CurrentAssignee { get; set; }
    string Filter { get; set; }
    bool IsChangeButtonEnabled { get; }
    bool IsFiltersApplied { get; set; }
    bool IsFiltersButtonEnabled { get; }
    bool IsLoading { get; }
    long TaskDefinitionId { get; }

    /// <summary>
    /// Returns a bool, so the caller learns the user's answer.
    /// </summary>
    bool ShowConfirmationDialog();

    ICommand OpenAssigneeFilterDialogCommand { get; }
    ICommand ClearAllFiltersCommand { get; }
}
