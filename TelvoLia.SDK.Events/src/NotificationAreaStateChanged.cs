namespace TelvoLia.SDK.Events
{
    /// <summary>
    /// Record holding one boolean HasNotifications; instances compare equal when the flags match.
    /// </summary>
    public record NotificationAreaStateChanged(bool HasNotifications) {}
}
