namespace TelvoLia.SDK.Interfaces.UI.Login;

/// <summary>
/// Requests a temporary password for the given server, portal and user.
/// </summary>
public interface IPasswordRecoveryViewModel : IContextlessViewModelBase
{
    string ServerUrl { get; set; }
    long PortalId { get; set; }
    string Username { get; set; }

    /// <summary>
    /// RequestInProgress should keep the send command from firing twice while a request is running.
    /// </summary>
    bool RequestInProgress { get; set; }
    bool ErrorMessageVisibility { get; set; }

    /// <summary>
    /// Send password should be available only if all required fields are chcecked and valid.
    /// </summary>
    bool SendTemporaryPasswordCommandEnabled { get; }

    ICommand SendTemporaryPasswordCommand { get; }
    ICommand CancelCommand { get; }
}
