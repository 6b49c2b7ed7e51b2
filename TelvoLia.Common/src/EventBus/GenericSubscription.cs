/*
 * Base for typed subscriptions: the untyped Notify casts the event, applies the optional filter,
 * then calls the derived class's fire-and-forget or awaited handler depending on
 * waitForCompletion.
 */
using LanguageExt;
using System;
using System.Threading.Tasks;

namespace TelvoLia.Common.EventBus;

public abstract class GenericSubscription<TEvent> : Subscription where TEvent : class
{
	public Option<Func<TEvent, bool>> Predicate { get; }

	protected GenericSubscription(Option<Func<TEvent, bool>> predicate)
	{
		Predicate = predicate;
	}

	public override async Task Notify(object @event, bool waitForCompletion = false)
	{
		// An event of another type becomes null here and is still passed to the predicate and
		// handler.
		var castedEvent = @event as TEvent;

		// With no predicate (None) every event is delivered; with one, only the events it accepts
		// are delivered.
		await Predicate.Match(async predicate =>
		{
			if (predicate(castedEvent))
			{
                await NotifyInternal(castedEvent, waitForCompletion);
			}
		},
		async () => 
		{
            await NotifyInternal(castedEvent, waitForCompletion);
        });
	}

	private async Task NotifyInternal(TEvent castedEvent, bool waitForCompletion)
	{
        if (waitForCompletion)
        {
            await NotifyAndWaitForCompletion(castedEvent);
        }
        else
        {
            Notify(castedEvent);
        }
    }

    public abstract void Notify(TEvent @event);

	public abstract Task NotifyAndWaitForCompletion(TEvent @event);
}
