namespace TelvoLia.SDK.Interfaces.Services;

/// <summary>
/// Shows the common message dialogs (error, warning, success, ok/cancel, custom) that the dialog
/// request events ask for.
/// </summary>
public interface ICommonDialogService
{
}

/// <summary>
/// Shows the toast notifications that the notification events ask for.
/// </summary>
public interface INotificationService
{
}
