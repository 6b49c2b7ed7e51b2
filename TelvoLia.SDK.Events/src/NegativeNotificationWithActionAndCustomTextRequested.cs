/*
 * Record pairing a notification type and custom text with an action, its visibility predicate and
 * an optional dismissal callback.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record NegativeNotificationWithActionAndCustomTextRequested(
    NotificationTypes NotificationType,
    string CustomText,
    Action Action,
    Func<bool> IsActionVisible,
    Option<Action> OnNotificationDismissed);
