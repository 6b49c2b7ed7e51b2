/*
 * Record pairing a notification type with an action, its visibility predicate, an optional
 * dismissal callback and an optional message.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record PositiveNotificationWithActionRequested(
    NotificationTypes NotificationType,
    Action Action,
    Func<bool> IsActionVisible,
    Option<Action> OnNotificationDismissed,
    Option<string> Message);
