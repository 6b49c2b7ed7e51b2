/*
 * Runs an action on the object's dispatcher thread: directly when the caller is already on that
 * thread, and otherwise through a synchronous Invoke at the given priority, so the caller waits
 * for it to finish.
 */
using System.Windows.Threading;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class DispatcherObjectExtensions
    {
        public static void InvokeIfRequired(this DispatcherObject dispatcherObject, System.Action action,
            DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (dispatcherObject.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcherObject.Dispatcher.Invoke(priority, action);
            }
        }
    }
}
