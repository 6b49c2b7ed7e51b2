/*
 * Keeps the shown toasts under a fixed cap and closes toasts whose lifetime has run out. A pushed
 * notification whose type is already shown is merged into that toast, which refreshes its start
 * time and raises its group count. A new type that arrives when the cap is reached waits in a
 * queue. Each close removes the entry, raises CloseNotificationRequested and pushes the next
 * queued notification. A 200 ms timer, started on push and stopped once the list empties, closes
 * expired toasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LanguageExt;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Lifetime.Clear;
using ToastNotifications.Utilities;

namespace TelvoLia.SDK.UI.Views.ToastNotification
{
    public class ToastNotificationLifetimeAndCountSupervisor : INotificationsLifetimeSupervisor
    {
        bool _disposed;
        /// <summary>
        /// Cap on shown toasts; notifications of a new type beyond it wait in _notificationsPending
        /// instead of being displayed.
        /// </summary>
        readonly uint _maximumNotificationCount;
        /// <summary>
        /// Only read when the timer starts, so a dispatcher set while the timer runs applies from
        /// the next restart.
        /// </summary>
        Dispatcher _dispatcher;
        NotificationsList _notifications;
        /// <summary>
        /// Created on the first overflow and null until then, which CloseNotification checks before
        /// dequeuing.
        /// </summary>
        Queue<CustomNotificationBase> _notificationsPending;
        IInterval _interval;

        public ToastNotificationLifetimeAndCountSupervisor(uint maximumNotificationCount)
        {
            _maximumNotificationCount = maximumNotificationCount;
            _notifications = new NotificationsList();
            _interval = new Interval();
        }

        public int Count => _notifications.Count;

        /// <summary>
        /// Occurs when [show notification requested].
        /// </summary>
        public event EventHandler<ShowNotificationEventArgs> ShowNotificationRequested;

        /// <summary>
        /// Occurs when [close notification requested].
        /// </summary>
        public event EventHandler<CloseNotificationEventArgs> CloseNotificationRequested;

        public void PushNotification(INotification notification)
        {
            CustomNotificationBase customNotificationBase = notification as CustomNotificationBase;
            if (_disposed)
            {
                return;
            }

            // Grouping and expiry read NotificationInfo, CanClose and Lifetime, so only
            // CustomNotificationBase instances are handled and others are dropped silently.
            if (!(notification is CustomNotificationBase))
                return;
            // The timer keeps running across pushes and only stops in OnTimerTick once the list is
            // empty.
            if (!_interval.IsRunning)
            {
                TimerStart();
            }

            Option<KeyValuePair<int, NotificationMetaData>> existingNotificationMetadata =
                GetExistingNotificationMetadata(customNotificationBase);

            // At the cap, a toast of the same type is updated in place; otherwise the notification
            // waits until a close frees a slot.
            if (_notifications.Count == _maximumNotificationCount)
            {
                existingNotificationMetadata.Match(UpdateExistingNotification(notification),
                    () => (_notificationsPending ??= new Queue<CustomNotificationBase>())
                        .Enqueue(notification as CustomNotificationBase));
            }
            else
            {
                // Only the surplus above the cap is closed. For example, a cap of 3 with 5 shown
                // gives 5-3+1=3, while 2 shown gives 0. The int and uint operands widen to long,
                // so a negative result is clamped rather than wrapped.
                int countOfNotificationsToRemove = (int) Math.Max(_notifications.Count - _maximumNotificationCount + 1, 0);
                // Lowest keys go first. ToArr copies the selection so CloseNotification can remove
                // entries without disturbing this enumeration.
                var notificationsToRemove = _notifications.OrderBy(x => x.Key).Select(x => x.Value).Take(countOfNotificationsToRemove).ToArr();
                foreach (NotificationMetaData metadata in notificationsToRemove)
                {
                    CloseNotification(metadata.Notification);
                }

                existingNotificationMetadata.Match(UpdateExistingNotification(notification), () =>
                {
                    _notifications.Add(notification);
                    RequestShowNotification(new ShowNotificationEventArgs(notification));
                });
            }
        }

        /// <summary>
        /// Builds the merge action used by both branches of PushNotification. The entry keeps its
        /// key and notification but gets a fresh creation time, so its lifetime restarts.
        /// </summary>
        private Action<KeyValuePair<int, NotificationMetaData>> UpdateExistingNotification(
            INotification newNotification)
        {
            return (a) =>
            {
                // update notification metadata
                _notifications[a.Key] = new NotificationMetaData(a.Value.Notification, a.Key, DateTimeNow.Local.TimeOfDay);

                CustomNotificationBase notification = a.Value.Notification as CustomNotificationBase;
                // Counts how many pushes were merged into this toast.
                notification!.GroupedNotificationsCount++;

                // update notification action-command
                if (notification is PositiveNotificationWithAction existingNotificationWithAction && newNotification is PositiveNotificationWithAction notificationToAdd)
                {
                    existingNotificationWithAction.ActionCommand = notificationToAdd.ActionCommand;
                    existingNotificationWithAction.OnPropertyChanged("ActionCommand");
                }
            };
        }

        /// <summary>
        /// Matches on NotificationType alone and returns the first matching entry, or None when no
        /// shown toast has that type.
        /// </summary>
        private Option<KeyValuePair<int, NotificationMetaData>> GetExistingNotificationMetadata(
            CustomNotificationBase customNotification)
        {
            return _notifications.Filter(a =>
            {
                CustomNotificationBase notification = a.Value.Notification as CustomNotificationBase;
                if (notification!.NotificationInfo.NotificationType ==
                    customNotification.NotificationInfo.NotificationType)
                {
                    return true;
                }
                else
                    return false;
            }).HeadOrNone();
        }

        /// <summary>
        /// Closing frees a slot, so one queued notification is pushed afterwards; that push may
        /// itself be merged or queued again.
        /// </summary>
        public void CloseNotification(INotification notification)
        {
            _notifications.TryRemove(notification.Id, out var metadata);
            RequestCloseNotification(new CloseNotificationEventArgs(metadata.Notification));
            if (_notificationsPending is null || !_notificationsPending.Any())
                return;
            PushNotification(_notificationsPending.Dequeue());
        }

        /// <summary>
        /// Marks the supervisor disposed so PushNotification ignores later calls, then stops the
        /// timer and drops the list and queue contents.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _interval?.Stop();
            _interval = null;
            _notifications?.Clear();
            _notifications = null;
            _notificationsPending?.Clear();
        }

        /// <summary>
        /// Sets the reference of the dispatcher to use
        /// when making dispatcher calls in the multithreaded
        /// scenario.
        /// It is not needed when calling from main thread.
        /// </summary>
        /// <param name="dispatcher">The dispatcher.</param>
        public void UseDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Raises the <see cref="E:ShowNotificationRequested" /> event.
        /// </summary>
        protected virtual void RequestShowNotification(ShowNotificationEventArgs e)
        {
            ShowNotificationRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="E:CloseNotificationRequested" /> event.
        /// </summary>
        /// <param name="e">The <see cref="CloseNotificationEventArgs"/> instance containing the event data.</param>
        protected virtual void RequestCloseNotification(CloseNotificationEventArgs e)
        {
            CloseNotificationRequested?.Invoke(this, e);
        }

        private void TimerStart()
        {
            _interval.Invoke(TimeSpan.FromMilliseconds(200), OnTimerTick, _dispatcher);
        }

        private void TimerStop()
        {
            _interval.Stop();
        }

        /// <summary>
        /// Runs every 200 ms. A toast expires when CanClose is set and CreateTime plus Lifetime has
        /// passed; created at 10:00:00 with a 5 s lifetime, it closes on the first tick at or after
        /// 10:00:05.
        /// </summary>
        private void OnTimerTick()
        {
            TimeSpan now = DateTimeNow.Local.TimeOfDay;

            // Collected into a list first because CloseNotification changes _notifications while
            // the loop runs.
            List<NotificationMetaData> notificationsToRemove = _notifications.Select(x => x.Value)
                .Where(a =>
                {
                    CustomNotificationBase notification = a.Notification as CustomNotificationBase;
                    if (notification!.CanClose && a.CreateTime + notification.Lifetime <= now)
                        return true;
                    else
                        return false;
                })
                .ToList();

            foreach (NotificationMetaData metadata in notificationsToRemove)
            {
                CloseNotification(metadata.Notification);
            }

            // Once nothing is shown the timer stops, and the next push restarts it.
            if (!_notifications.IsEmpty)
                return;
            TimerStop();
        }

        /// <summary>
        /// Clears the notifications selected by the given
        /// <see cref="IClearStrategy" />.
        /// </summary>
        public void ClearMessages(IClearStrategy clearStrategy)
        {
            // The strategy chooses which shown toasts to close, and each close also pulls in the
            // next queued notification.
            foreach (INotification notification in clearStrategy.GetNotificationsToRemove(this._notifications))
            {
                CloseNotification(notification);
            }
        }
    }
}
