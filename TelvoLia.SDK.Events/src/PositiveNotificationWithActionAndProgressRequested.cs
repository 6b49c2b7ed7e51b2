/*
 * Defines a notification record whose channel streams ProgressInfo updates alongside an action and
 * an optional message.
 */
using LanguageExt;
using System.Threading.Channels;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

/// <summary>
/// Value is measured against Total, and no range is enforced here.
/// </summary>
public record ProgressInfo(double Value, double Total, string Message);

public record PositiveNotificationWithActionAndProgressRequested(
    NotificationTypes NotificationType,
    Action Action,
    Func<bool> IsActionVisible,
    Option<Action> OnNotificationDismissed,
    Option<string> Message,
    Channel<ProgressInfo> ProgressChannel);
