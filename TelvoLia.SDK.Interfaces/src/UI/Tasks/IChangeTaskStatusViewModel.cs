/*
 * Status picker for one task: lists statuses, tracks the current choice and gates the change
 * button.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IChangeTaskStatusViewModel : IViewModelBase
{
    IEnumerable<ITaskStatusViewModel> Statuses { get; }
    ITaskStatusViewModel CurrentStatus { get; set; }
    ITaskViewModel TaskViewModel { get; }
    bool IsChangeButtonEnabled { get; }
}
