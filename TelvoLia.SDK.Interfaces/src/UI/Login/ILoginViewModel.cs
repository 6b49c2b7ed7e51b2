using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Interfaces.UI.Login;

/// <summary>
/// Login screen state; it has no context because it runs before an account exists.
/// </summary>
public interface ILoginViewModel : IContextlessViewModelBase
{
    /// <summary>
    /// This property is needed to do not use validation error message to error popup.
    /// </summary>
    string ErrorMessage { get; set; }
    string LoginButtonText { get; }
    /// <summary>
    /// Server change is asking for url that was previously stored to vocab, to reformat it to start script.
    /// Also if the server is SSOServer, stored server url is detected is SSO - for generating appropriate start script.
    /// </summary>
    string ServerUrl { get; set; }
    LoginContext LoginContext { get; }

    /// <summary>
    /// This property is needed to do not use NotifyDataErrorInfo to error popup.
    /// </summary>
    string DisplayServerUrl { get; set; }
    /// <summary>
    /// SSO means authentication by vendor browser, not by telvolia standard login logic
    /// </summary>
    bool IsSSO { get; set; }

    long PortalId { get; set; }
    string Username { get; set; }
    string Password { get; set; }
    bool Initialized { get; }
    /// <summary>
    /// Login waits while the local database is being updated.
    /// </summary>
    bool DatabaseUpdateInProgress { get; }
    bool InfoSectionVisible { get; set; }
    Brush ErrorMessageForeground { get; }
    Brush LoginPasswordBorderBrush { get; }
    Brush PortalBorderBrush { get; }

    bool ErrorMessageVisibility { get; set; }

    bool IsPortalIdError { get; set; }
    bool IsLoginPasswordError { get; set; }
    bool IsShowPasswordEnabled { get; }
    bool IsPasswordShowing { get; set; }

    /// <summary>
    /// CanLogin is derived from the inputs, while LoginButtonEnabled is set from outside, for
    /// example while a login is in progress.
    /// </summary>
    bool CanLogin { get; }
    bool LoginButtonEnabled { get; set; }
    bool LoginInProgress { get; set; }
    /// <summary>
    /// Start time of the login progress animation, so that the animation can continue from the
    /// right point.
    /// </summary>
    DateTime AnimationStartTime { get; set; }

    ILanguagesViewModel LanguagesViewModel { get; }

    ICommand GoToServerChangeCommand { get; }
    ICommand SwithInfoSectionVisibilityCommand { get; }
    ICommand GoToPasswordReminderCommand { get; }
    ICommand LoginCommand { get; }

    /// <summary>
    /// Sets the URL and the SSO flag together, so that the generated start script matches the kind
    /// of server.
    /// </summary>
    void ChangeServerUrl(string serverUrl, bool isSSO);
    Task ApplyBranding();
    /// <summary>
    /// Fills the fields from the last account used, so that only the password has to be typed
    /// again.
    /// </summary>
    void PrefillLastLoggedParams(Account account);
}
