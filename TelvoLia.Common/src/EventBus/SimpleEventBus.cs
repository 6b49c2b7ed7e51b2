/*
 * Routes events to subscriptions grouped first by lifetime scope and then by exact event type.
 * Publish only queues the event into an unbounded channel, and a background worker started in the
 * constructor drains it, while PublishAndWait notifies subscribers directly and awaits them.
 * Permanent and one-time subscriptions sit under two private scope objects. Scoped ones sit under
 * caller-supplied scopes, which are registered by BeginLifetimeScope or created implicitly on the
 * first Scoped subscribe, and are removed by EndLifetimeScope. One-time subscribers for a type are
 * dropped after their first delivered event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using static LanguageExt.Prelude;

namespace TelvoLia.Common.EventBus;

public class SimpleEventBus : IEventBus
{
    public SimpleEventBus()
    {
        // The task is discarded and runs for the bus's whole lifetime, since nothing in this class
        // completes the channel writer.
        var _ = Task.Run(Worker);
    }

    public ILifetimeScope DefaultScope => _permanentScope;

    public Unit Publish<TEvent>(TEvent @event) where TEvent : class
    {
        // On an unbounded channel TryWrite fails only after the writer is completed, which this
        // class never does. The call returns before any handler runs, and a null event is queued
        // but skipped by the worker.
        _events.Writer.TryWrite(@event);
        return Unit.Default;
    }

    /// <summary>
    /// Scopes are processed concurrently through WhenAll. Within one scope, subscribers are awaited
    /// one after another with waitForCompletion true.
    /// </summary>
    public async Task PublishAndWait<TEvent>(TEvent @event) where TEvent : class
    {
        if (@event is null) return;

        await _subscriptions
            .Map(async pair =>
            {
                // The lookup uses the event's exact runtime type, so subscribers of a base class
                // or interface are not reached by a derived event.
                if (pair.Value.TryGetValue(@event.GetType(), out var subscribers))
                {
                    // Snapshots the set so handlers that subscribe or unsubscribe during delivery
                    // do not change who receives this event.
                    var subscribersArray = subscribers.ToArray();

                    foreach (var subscriber in subscribersArray)
                    {
                        await subscriber.Value.Notify(@event, waitForCompletion: true);
                    }

                    // For the one-time scope the whole type entry is removed, whereas the worker
                    // only empties the set and leaves it in place.
                    if (pair.Key == _oneTimeScope)
                    {
                        pair.Value.TryRemove(@event.GetType(), out var s);
                        s?.Clear();
                    }
                }
            })
            .WhenAll();
    }

    /// <summary>
    /// The four public Subscribe overloads differ only in handler kind and optional filter. Each
    /// passes a factory that builds the wrapper, with None meaning no predicate.
    /// </summary>
    public IEventBus Subscribe<TEvent>(
        Action<TEvent> handler,
        SubscriptionLifetime lifetime,
        ILifetimeScope? scope = null)
        where TEvent : class
    {
        return Subscribe<TEvent>(() => new ActionSubscription<TEvent>(handler, None), lifetime, scope);
    }

    public IEventBus Subscribe<TEvent>(
        Action<TEvent> handler,
        Func<TEvent, bool> predicate,
        SubscriptionLifetime lifetime,
        ILifetimeScope? scope = null)
        where TEvent : class
    {
        return Subscribe<TEvent>(() => new ActionSubscription<TEvent>(handler, predicate), lifetime, scope);
    }

    public IEventBus Subscribe<TEvent>(
        Func<TEvent, Task> asyncHandler,
        SubscriptionLifetime lifetime,
        ILifetimeScope? scope = null)
        where TEvent : class
    {
        return Subscribe<TEvent>(() => new AsyncActionSubscription<TEvent>(asyncHandler, None), lifetime, scope);
    }

    public IEventBus Subscribe<TEvent>(
        Func<TEvent, Task> asyncHandler,
        Func<TEvent, bool> predicate,
        SubscriptionLifetime lifetime,
        ILifetimeScope? scope = null)
        where TEvent : class
    {
        return Subscribe<TEvent>(() => new AsyncActionSubscription<TEvent>(asyncHandler, predicate), lifetime, scope);
    }

    public void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : class
    {
        RemoveSubscription<TEvent>(handler);
    }

    public void Unsubscribe<TEvent>(Func<TEvent, Task> asyncHandler) where TEvent : class
    {
        RemoveSubscription<TEvent>(asyncHandler);
    }

    /// <summary>
    /// Drops every subscription for TEvent in all scopes regardless of handler. It removes the type
    /// entry itself, unlike RemoveSubscription, which leaves a set in place.
    /// </summary>
    public void Unsubscribe<TEvent>() where TEvent : class
    {
        _subscriptions.Values
            .Iter(subscriptionsForScope =>
            {
                if (subscriptionsForScope.TryRemove(typeof(TEvent), out var subscription))
                {
                    subscription.Clear();
                }
            });
    }

    public void UnsubscribeAll()
    {
        _subscriptions.Values.Iter(subscriptions =>
        {
            subscriptions.Values.Iter(subscription => subscription.Clear());
            subscriptions.Clear();
        });

        // This also drops custom scopes, so a later Scoped subscription recreates its scope
        // implicitly.
        _subscriptions.Clear();
    }

    /// <summary>
    /// Adds a subscription under the chosen scope and event type, creating either dictionary level
    /// when missing. ConcurrentDictionary.AddOrUpdate may run its delegates more than once under
    /// contention, so the factory can build extra wrappers that are discarded. Only the result that
    /// wins is stored.
    /// </summary>
    private IEventBus Subscribe<TEvent>(
        Func<Subscription> subscriberFactory,
        SubscriptionLifetime lifetime,
        ILifetimeScope? lifeTimeScope = null)
        where TEvent : class
    {
        _subscriptions.AddOrUpdate(
            GetScope(lifetime, lifeTimeScope),
            (_) =>
            {
                var s = subscriberFactory();

                return new ConcurrentDictionary<Type, ConcurrentDictionary<Subscription, Subscription>>(
                    new[]
                    {
                        new KeyValuePair<Type, ConcurrentDictionary<Subscription, Subscription>>(
                            typeof(TEvent), //event type
                            new ConcurrentDictionary<Subscription, Subscription>(new[]
                            {
                                new KeyValuePair<Subscription, Subscription>(s, s)
                            }))
                    });
            },
            (_, subscriptions) =>
            {
                subscriptions.AddOrUpdate(
                    typeof(TEvent),
                    (_) =>
                    {
                        var s = subscriberFactory();

                        return new ConcurrentDictionary<Subscription, Subscription>(new[]
                            { new KeyValuePair<Subscription, Subscription>(s, s) });
                    },
                    (_, subscribers) =>
                    {
                        // The lock serializes only this innermost update between concurrent
                        // subscribers for the same scope and type; the outer levels rely on the
                        // dictionaries' own concurrency.
                        lock (_lockObject)
                        {
                            var subscriber = subscriberFactory();
                            // Entries are keyed by the Subscription instance itself, so a fresh
                            // wrapper for an already subscribed handler adds to the set unless
                            // Subscription's equality treats the two as equal.
                            subscribers.AddOrUpdate(subscriber, subscriber, (key, value) => subscriber);
                            return subscribers;
                        }
                    });

                return subscriptions;
            });

        return this;
    }

    /// <summary>
    /// Lifetime values other than the three handled ones throw NotSupportedException.
    /// </summary>
    private ILifetimeScope GetScope(SubscriptionLifetime lifetime, ILifetimeScope? lifeTimeScope)
    {
        // Scoped requires a caller-supplied scope. Passing null throws instead of falling back
        // to the permanent scope.
        return lifetime switch
        {
            SubscriptionLifetime.Permanent => _permanentScope,
            SubscriptionLifetime.OneTime => _oneTimeScope,
            SubscriptionLifetime.Scoped when lifeTimeScope != null => lifeTimeScope,
            SubscriptionLifetime.Scoped when lifeTimeScope == null => throw new ArgumentNullException(nameof(lifeTimeScope)),
            _ => throw new NotSupportedException($"Lifetime {lifetime} is not supported"),
        };
    }

    /// <summary>
    /// Removes, in every scope, each TEvent subscriber whose IsEqual matches the given handler.
    /// Because this uses AddOrUpdate, a scope that had no TEvent entry gets an empty set inserted.
    /// </summary>
    private void RemoveSubscription<TEvent>(object action) where TEvent : class
    {
        _subscriptions.Values.Iter(subscriptions =>
        {
            subscriptions.AddOrUpdate(
                typeof(TEvent),
                new ConcurrentDictionary<Subscription, Subscription>(),
                (_, subscribers) =>
                {
                    // Filtering a snapshot keeps removals from touching the sequence being
                    // enumerated. A null value counts as no match.
                    foreach (var subscriber in subscribers.ToArray().Filter(k => k.Value?.IsEqual(action) ?? false))
                    {
                        subscribers.TryRemove(subscriber.Key, out var _);
                    }

                    return subscribers;
                });
        });
    }

    /// <summary>
    /// Loops until the channel is completed, because WaitToReadAsync returns false only then. The
    /// tasks returned by Notify are not awaited, so the loop moves to the next subscriber and event
    /// without waiting for handlers to finish.
    /// </summary>
    private async Task Worker()
    {
        while (await _events.Reader.WaitToReadAsync())
        {
            while (_events.Reader.TryRead(out var @event))
            {
                if (@event is not null)
                {
                    foreach (var pair in _subscriptions)
                    {
                        if (pair.Value.TryGetValue(@event.GetType(), out var subscribers))
                        {
                            foreach (var subscriber in subscribers.ToArray())
                            {
                                subscriber.Value.Notify(@event);
                            }

                            // One-time subscribers are cleared after this first event, but the now
                            // empty set stays registered under the type.
                            if (pair.Key == _oneTimeScope)
                            {
                                subscribers.Clear();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registers an empty entry for the scope. Returns false if the scope already has one,
    /// including one created implicitly by a Scoped Subscribe.
    /// </summary>
    public bool BeginLifetimeScope(ILifetimeScope scope)
    {
        return _subscriptions
            .TryAdd(scope, new ConcurrentDictionary<Type, ConcurrentDictionary<Subscription,Subscription>>());
    }

    /// <summary>
    /// Removes the scope and empties each of its per-type sets. Returns false when the scope was
    /// never registered or has already been ended.
    /// </summary>
    public bool EndLifetimeScope(ILifetimeScope scope)
    {
        bool success = _subscriptions.TryRemove(scope, out var subscriptionsForScope);
        
        if (success)
        {
            subscriptionsForScope.Iter(eventScope => eventScope.Value.Clear());
            subscriptionsForScope.Clear();
        }
        
        return success;
    }
    
    /// <summary>
    /// These empty marker classes serve only as dictionary keys, compared by reference identity.
    /// </summary>
    private class PermanentScope: ILifetimeScope
    {
    }
    
    private class OneTimeScope: ILifetimeScope
    {
    }

    private readonly ILifetimeScope _permanentScope = new PermanentScope();
    private readonly ILifetimeScope _oneTimeScope = new OneTimeScope();
    private readonly object _lockObject = new();
    /// <summary>
    /// Maps scope, then event type, to subscriptions. Each subscription is stored as both key and
    /// value so the inner dictionary acts as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<ILifetimeScope, ConcurrentDictionary<Type, ConcurrentDictionary<Subscription, Subscription>>> _subscriptions = new();
    /// <summary>
    /// Typed as object? so events of every type share one channel. Being unbounded, writes never
    /// wait for the reader.
    /// </summary>
    private readonly Channel<object?> _events = Channel.CreateUnbounded<object?>();    
}
