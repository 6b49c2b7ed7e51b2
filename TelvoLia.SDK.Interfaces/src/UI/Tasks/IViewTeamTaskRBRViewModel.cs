/*
 * Read-only view of a submitted response: date, participant and title, with a back command.
 */
namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public interface IViewTeamTaskRBRViewModel : IViewModelBase, IContextlessViewModelBase
{
    string SubmitDate { get; }
    string Participant { get; }
    string ResponseTitle { get; }

    ICommand GoBackCommand { get; }
}
