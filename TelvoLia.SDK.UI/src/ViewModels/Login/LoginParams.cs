using System;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.UI.ViewModels.Login
{
    /// <summary>
    /// What 010's registrations build from the login view model for the sign-in screens it opens.
    /// </summary>
    public record ServerChangeParams(string ServerUrl, Action<string, bool> ChangeServerUrl);

    public record PasswordRecoveryParams(LoginContext LoginContext);

    public record SSOLoginParams(string SSOLoginUrl, Account Account, bool AdditionalLoggingRequired);
}
