/*
 * Immutable record carrying a notification type plus custom text.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record NegativeNotificationWithCustomTextRequested(NotificationTypes NotificationType, string CustomText);
