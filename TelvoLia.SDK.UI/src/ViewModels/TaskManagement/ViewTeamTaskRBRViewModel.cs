/*
 * Exposes one submitted response's title, submit date and participant, copied once at
 * construction, plus a command that returns to the previous screen.
 */
using System.Windows.Input;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement;

public class ViewTeamTaskRBRViewModel : ViewModelBase, IViewTeamTaskRBRViewModel
{
    public ViewTeamTaskRBRViewModel(IEventBus eventBus, IUserContext userContext, IMainNavigationService navigationService, Serilog.ILogger logger, TeamTaskRBRInfo teamTaskRBRInfo) : base(eventBus, userContext, logger)
    {
        // Values are read only here, so later changes to the info object are not reflected.
        SubmitDate = teamTaskRBRInfo.SubmitDate;
        Participant = teamTaskRBRInfo.Participant;
        ResponseTitle = teamTaskRBRInfo.ResponseTitle;

        // Going back is delegated to the navigation service.
        GoBackCommand = new ActionCommand<IViewTeamTaskRBRViewModel>(() => navigationService.GoBack(), this, UICommands.ManagedTaskViewRBRGoBack);
    }

    public ICommand GoBackCommand { get; }

    public string ResponseTitle { get; }

    public string SubmitDate { get; }

    public string Participant { get; }

    /// <summary>
    /// Reuses the parent logger as-is and stores it in Logger instead of deriving a separate one.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parentLogger) => Logger = parentLogger;
}
