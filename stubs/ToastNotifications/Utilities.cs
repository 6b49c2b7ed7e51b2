// Stand-in for the ToastNotifications package (not served here): the timer and clock that 012
// ToastNotificationLifetimeAndCountSupervisor uses.
using System.Windows.Threading;

namespace ToastNotifications.Utilities
{
    public interface IInterval
    {
        bool IsRunning { get; }
        void Invoke(TimeSpan frequency, Action action, Dispatcher dispatcher);
        void Stop();
    }

    /// <summary>Runs an action every period, on the given dispatcher if one is given, until stopped.</summary>
    public class Interval : IInterval
    {
        private Timer _timer;

        public bool IsRunning => _timer != null;

        public void Invoke(TimeSpan frequency, Action action, Dispatcher dispatcher)
        {
            Stop();
            Timer timer = null;
            // A tick still queued when the timer was stopped or replaced does nothing.
            void Tick()
            {
                if (ReferenceEquals(_timer, timer))
                    action();
            }
            timer = _timer = new Timer(_ =>
            {
                if (dispatcher == null)
                    Tick();
                else
                    dispatcher.BeginInvoke(Tick);
            }, null, frequency, frequency);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public static class DateTimeNow
    {
        public static DateTime Local => DateTime.Now;
    }
}
