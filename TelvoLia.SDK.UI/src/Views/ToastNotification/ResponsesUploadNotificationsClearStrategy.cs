/*
 * A clear strategy that picks only the ResponsesUploadingBackgroundProgressNotification toasts
 * from those shown, so a clear removes upload-progress toasts and leaves the rest.
 */
using System.Collections.Generic;
using System.Linq;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;

namespace TelvoLia.SDK.UI.Views.ToastNotification
{
    public class ResponsesUploadNotificationsClearStrategy : ToastNotifications.Lifetime.Clear.IClearStrategy
    {
        public IEnumerable<INotification> GetNotificationsToRemove(NotificationsList notifications)
        {
            // Each list entry's metadata is unwrapped to its notification before the type test.
            return notifications.Select(notification => notification.Value.Notification).Filter(_ => _ is ResponsesUploadingBackgroundProgressNotification);
        }
    }
}
