using System;
using System.Collections.Generic;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Lifetime.Clear;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

/// <summary>
/// Read documentation for more details on how to manage clearing strategies https://github.com/virtomize/ToastNotifications
/// 
/// Default ClearAll method removes all messages.
/// Use specific strategy for such clear methods to remove notification notices from MessagesHost
/// </summary>
public class PermanentNotificationsClearStrategy : IClearStrategy
{
    /// <summary>
    /// Only CustomNotificationBase notices with a lifetime of at least one day are removed. For
    /// example, a hyperlink notice (one day) or a running progress notice (MaxValue) goes, but a
    /// five-second positive notice stays.
    /// </summary>
    public IEnumerable<INotification> GetNotificationsToRemove(NotificationsList notifications) 
        => notifications.Map(notification => notification.Value.Notification).Filter(notification 
            => notification is CustomNotificationBase { Lifetime: var lifetime }
               && lifetime >= TimeSpan.FromDays(1));
}
