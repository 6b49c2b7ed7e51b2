/*
 * Password change form: the new password is typed twice, with a match brush, a show-password
 * toggle, and save and cancel commands.
 */
namespace TelvoLia.SDK.Interfaces.UI.Login;

public interface IPasswordChangeViewModel : IViewModelBase
{
    string Password { get; set; }
    string RepeatedPassword { get; set; }
    bool RequestInProgress { get; set; }

    /// <summary>
    /// Read-only, so only the implementation decides when saving is allowed.
    /// </summary>
    bool SaveNewPasswordCommandAvailable { get; }

    Brush PasswordMatchMessageForeground { get; }
    bool IsShowPasswordEnabled { get; }
    bool IsPasswordShowing { get; set; }

    ICommand SaveNewPasswordCommand { get; }
    ICommand CancelCommand { get; }
}
