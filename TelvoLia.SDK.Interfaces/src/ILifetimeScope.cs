namespace TelvoLia.SDK.Interfaces;

/// <summary>
/// Marker for an event-bus lifetime scope (not Autofac's): Scoped subscriptions made with a scope
/// end when IEventBus.EndLifetimeScope is called with it.
/// </summary>
public interface ILifetimeScope
{
}

/// <summary>
/// The signed-in user's context; it is also the lifetime scope of that user's subscriptions.
/// </summary>
public interface IUserContext : ILifetimeScope
{
}
