/*
 * Immutable record carrying just a notification type, compared by value.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Events;

public record NegativeNotificationRequested(NotificationTypes NotificationType);
