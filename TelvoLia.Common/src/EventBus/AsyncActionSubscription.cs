/*
 * Wraps an asynchronous callback as an event subscription; the waiting path awaits the callback's
 * task, and the other path starts it on the thread pool.
 */
using LanguageExt;
using System;
using System.Threading.Tasks;

namespace TelvoLia.Common.EventBus;

public class AsyncActionSubscription<TEvent> : GenericSubscription<TEvent> where TEvent : class
{
	public AsyncActionSubscription(Func<TEvent, Task> asyncAction, Option<Func<TEvent, bool>> predicate) : base(predicate)
	{
		AsyncAction = asyncAction;
	}

	public Func<TEvent, Task> AsyncAction { get; }

	public override void Notify(TEvent @event)
	{
		// Task.Run unwraps the callback's task, but nothing awaits it, so Notify returns before
		// the callback finishes.
		Task.Run(() => AsyncAction?.Invoke(@event));
	}

	public override bool IsEqual(object action)
	{
		return ((MulticastDelegate)action).Equals(AsyncAction);
	}

    public override async Task NotifyAndWaitForCompletion(TEvent @event)
    {
        await AsyncAction.Invoke(@event);
    }
}
