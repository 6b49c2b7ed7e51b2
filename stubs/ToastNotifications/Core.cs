// Stand-in for the ToastNotifications package (not served here): the notification types that
// 012 Views/ToastNotification derives from (NotificationBase, NotificationDisplayPart,
// MessageOptions) and the configuration NotificationService gives its Notifier.
using System.Windows.Controls;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications.Core
{
    public interface INotification
    {
        int Id { get; }
        bool CanClose { get; }
        NotificationDisplayPart DisplayPart { get; }
        void Close();
    }

    public abstract class NotificationBase : INotification
    {
        private static int _lastId;

        /// <summary>The message is not kept: each display part shows its own notification's text.</summary>
        protected NotificationBase(string message, MessageOptions options)
        {
            Id = Interlocked.Increment(ref _lastId);
            Options = options ?? new MessageOptions();
        }

        public int Id { get; }

        public MessageOptions Options { get; }

        /// <summary>Whether the lifetime supervisor may let the notification expire.</summary>
        public bool CanClose { get; set; } = true;

        public abstract NotificationDisplayPart DisplayPart { get; }

        /// <summary>Set by the Notifier: hands the close request to its lifetime supervisor.</summary>
        internal Action<INotification> CloseRequested { get; set; }

        public void Close() => CloseRequested?.Invoke(this);
    }

    /// <summary>The control a notification shows; Bind ties it to its notification.</summary>
    public class NotificationDisplayPart : UserControl
    {
        public INotification Notification { get; private set; }

        public void Bind(INotification notification) => Notification = notification;
    }

    public class MessageOptions
    {
        public bool ShowCloseButton { get; set; }
    }

    public class DisplayOptions
    {
        public double Width { get; set; } = 250;
        public bool TopMost { get; set; }
    }

    public class NotifierConfiguration
    {
        public IPositionProvider PositionProvider { get; set; }
        public INotificationsLifetimeSupervisor LifetimeSupervisor { get; set; }
        public Dispatcher Dispatcher { get; set; }
        public DisplayOptions DisplayOptions { get; } = new();
    }
}

// Imported by RootViewModel.EventsAndStartForms/.Properties and ReassignMyTaskViewModel; nothing in it is used.
namespace ToastNotifications.Messages { internal static class NamespaceMarker { } }
