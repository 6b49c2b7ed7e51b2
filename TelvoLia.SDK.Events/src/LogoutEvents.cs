/*
 * Logout events: a forced-logout interval in seconds, and a request to close dialogs.
 */
namespace TelvoLia.SDK.Events;

public record ForceLogoutIntervalUpdated(long Seconds);
public record ForcedDialogsCloseRequested;
