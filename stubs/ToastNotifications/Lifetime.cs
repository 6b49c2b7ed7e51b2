// Stand-in for the ToastNotifications package (not served here): the lifetime-supervisor contract
// that 012 ToastNotificationLifetimeAndCountSupervisor implements, its notification list and
// events, and the clear strategies' interface.
using System.Collections.Concurrent;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime.Clear;
using ToastNotifications.Utilities;

namespace ToastNotifications.Lifetime
{
    /// <summary>Decides when notifications show and close; the Notifier acts on its two events.</summary>
    public interface INotificationsLifetimeSupervisor : IDisposable
    {
        event EventHandler<ShowNotificationEventArgs> ShowNotificationRequested;
        event EventHandler<CloseNotificationEventArgs> CloseNotificationRequested;
        void PushNotification(INotification notification);
        void CloseNotification(INotification notification);
        void UseDispatcher(Dispatcher dispatcher);
        void ClearMessages(IClearStrategy clearStrategy);
    }

    /// <summary>The shown notifications by Id.</summary>
    public class NotificationsList : ConcurrentDictionary<int, NotificationMetaData>
    {
        public void Add(INotification notification) =>
            TryAdd(notification.Id, new NotificationMetaData(notification, notification.Id, DateTimeNow.Local.TimeOfDay));
    }

    public class NotificationMetaData(INotification notification, int id, TimeSpan createTime)
    {
        public INotification Notification { get; } = notification;
        public int Id { get; } = id;
        public TimeSpan CreateTime { get; } = createTime;
    }

    public class ShowNotificationEventArgs(INotification notification) : EventArgs
    {
        public INotification Notification { get; } = notification;
    }

    public class CloseNotificationEventArgs(INotification notification) : EventArgs
    {
        public INotification Notification { get; } = notification;
    }
}

namespace ToastNotifications.Lifetime.Clear
{
    public interface IClearStrategy
    {
        IEnumerable<INotification> GetNotificationsToRemove(NotificationsList notifications);
    }
}
