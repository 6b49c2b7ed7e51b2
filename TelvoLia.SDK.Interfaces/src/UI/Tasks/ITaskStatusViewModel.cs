/*
 * Selectable status row for a task status, with checked and enabled state and a change command.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface ITaskStatusViewModel : IViewModelBase
{
    bool IsChecked { get; set; }
    bool IsEnabled { get; set; }
    MyTaskStatus Status { get; set; }

    ICommand CurrentStatusChangedCommand { get; }
}
