/*
 * Declares a typed publish/subscribe bus whose events must be reference types. Subscribers
 * register plain or Task-returning handlers, optionally filtered by a predicate. Each subscription
 * takes a SubscriptionLifetime, defaulting to Permanent, and an optional ILifetimeScope,
 * defaulting to null. Publish returns LanguageExt's Unit, while PublishAndWait returns a Task that
 * can be awaited.
 */
using System;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Interfaces;

public interface IEventBus
{
    ILifetimeScope DefaultScope { get; }
    bool BeginLifetimeScope(ILifetimeScope scope);
    bool EndLifetimeScope(ILifetimeScope scope);
    Unit Publish<TEvent>(TEvent @event) where TEvent : class;
    Task PublishAndWait<TEvent>(TEvent @event) where TEvent : class;
    /// <summary>
    /// Returns IEventBus, so several Subscribe calls can be chained.
    /// </summary>
    IEventBus Subscribe<TEvent>(Action<TEvent> handler, SubscriptionLifetime lifetime = SubscriptionLifetime.Permanent, ILifetimeScope scope = null) where TEvent : class;
    IEventBus Subscribe<TEvent>(Action<TEvent> handler, Func<TEvent, bool> predicate, SubscriptionLifetime lifetime = SubscriptionLifetime.Permanent, ILifetimeScope scope = null) where TEvent : class;
    IEventBus Subscribe<TEvent>(Func<TEvent, Task> asyncHandler, SubscriptionLifetime lifetime = SubscriptionLifetime.Permanent, ILifetimeScope scope = null) where TEvent : class;
    IEventBus Subscribe<TEvent>(Func<TEvent, Task> asyncHandler, Func<TEvent, bool> predicate, SubscriptionLifetime lifetime = SubscriptionLifetime.Permanent, ILifetimeScope scope = null) where TEvent : class;
    void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : class;
    void Unsubscribe<TEvent>(Func<TEvent, Task> asyncHandler) where TEvent : class;
    /// <summary>
    /// Takes no handler, so it is not tied to one delegate but only to the event type TEvent.
    /// </summary>
    void Unsubscribe<TEvent>() where TEvent : class;
    void UnsubscribeAll();
}
