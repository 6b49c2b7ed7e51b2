/*
 * Base for handler wrappers: delivers an event and reports whether it wraps a given handler.
 */
namespace TelvoLia.Common.EventBus;

using System.Threading.Tasks;

public abstract class Subscription
{
    public abstract Task Notify(object @event, bool waitForCompletion = false);
    public abstract bool IsEqual(object action);
}
