/*
 * One selectable assignee row: id and title, with checked and enabled state and a change command.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IAssigneeViewModel : IViewModelBase
{
    long AssigneeId { get; }
    string AssigneeTitle { get; }
    bool IsChecked { get; set; }
    bool IsEnabled { get; set; }

    ICommand CurrentAssigneeChangedCommand { get; }
}
