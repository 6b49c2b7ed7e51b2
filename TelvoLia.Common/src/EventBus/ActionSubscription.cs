/*
 * Wraps a synchronous callback as an event subscription: Notify queues it on the thread pool and
 * returns at once, while NotifyAndWaitForCompletion runs it on the caller's thread.
 */
using LanguageExt;
using System;
using System.Threading.Tasks;

namespace TelvoLia.Common.EventBus;

public class ActionSubscription<TEvent> : GenericSubscription<TEvent> where TEvent : class
{
	public ActionSubscription(Action<TEvent> action, Option<Func<TEvent, bool>> predicate) : base(predicate)
	{
		Action = action;
	}

	public Action<TEvent> Action { get; }

	public override void Notify(TEvent @event)
	{
		Task.Run(() => Action?.Invoke(@event));
	}

	public override bool IsEqual(object action)
	{
		// Throws InvalidCastException if the argument is not a delegate.
		return ((MulticastDelegate)action).Equals(Action);
	}
    public override Task NotifyAndWaitForCompletion(TEvent @event)
    {
        Action?.Invoke(@event);
        return Task.CompletedTask;
    }
}
