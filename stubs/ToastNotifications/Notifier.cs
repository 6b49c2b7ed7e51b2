// Stand-in for the ToastNotifications package (not served here): the Notifier of 012
// NotificationService. It shows each notification's display part in a borderless window at the
// position provider's place, and removes it when the lifetime supervisor asks.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Lifetime.Clear;

namespace ToastNotifications
{
    public class Notifier
    {
        private readonly NotifierConfiguration _configuration = new();
        private readonly INotificationsLifetimeSupervisor _supervisor;
        private readonly Dispatcher _dispatcher;
        private Window _window;
        private StackPanel _panel;

        public Notifier(Action<NotifierConfiguration> configureAction)
        {
            configureAction(_configuration);
            _dispatcher = _configuration.Dispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _supervisor = _configuration.LifetimeSupervisor;
            _supervisor.UseDispatcher(_dispatcher);
            _supervisor.ShowNotificationRequested += (_, e) => OnDispatcher(() => Show(e.Notification));
            _supervisor.CloseNotificationRequested += (_, e) => OnDispatcher(() => Remove(e.Notification));
        }

        public void Notify<T>(Func<T> createNotification) where T : INotification
        {
            var notification = createNotification();
            if (notification is NotificationBase notificationBase)
                notificationBase.CloseRequested = _supervisor.CloseNotification;
            _supervisor.PushNotification(notification);
        }

        public void ClearMessages(IClearStrategy clearStrategy) => _supervisor.ClearMessages(clearStrategy);

        private void OnDispatcher(Action action)
        {
            if (_dispatcher.CheckAccess())
                action();
            else
                _dispatcher.Invoke(action);
        }

        private void Show(INotification notification)
        {
            if (_window == null)
                CreateWindow();
            _panel.Children.Add(notification.DisplayPart);
            if (!_window.IsVisible)
                _window.Show();
            UpdatePosition();
        }

        private void Remove(INotification notification)
        {
            if (_window == null)
                return;
            _panel.Children.Remove(notification.DisplayPart);
            if (_panel.Children.Count == 0)
                _window.Hide();
        }

        private void CreateWindow()
        {
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Height,
                Width = _configuration.DisplayOptions.Width,
                Topmost = _configuration.DisplayOptions.TopMost,
                Content = _panel = new StackPanel()
            };
            _window.SizeChanged += (_, _) => UpdatePosition();
            // Closed with its owner; made anew for the next notification.
            _window.Closed += (_, _) =>
            {
                _panel.Children.Clear();
                _window = null;
            };

            var parent = _configuration.PositionProvider.ParentWindow;
            if (parent == null)
                return;
            // Owned, the notifications stay above the window and minimize with it.
            if (new WindowInteropHelper(parent).Handle != IntPtr.Zero)
                _window.Owner = parent;
            parent.LocationChanged += (_, _) => UpdatePosition();
            parent.SizeChanged += (_, _) => UpdatePosition();
            parent.StateChanged += (_, _) => UpdatePosition();
        }

        private void UpdatePosition()
        {
            if (_window == null)
                return;
            var position = _configuration.PositionProvider.GetPosition(_window.ActualWidth, _window.ActualHeight);
            _window.Left = position.X;
            _window.Top = position.Y;
        }
    }
}
