/*
 * Shorthands for Autofac registrations: each helper registers an implementation type or factory
 * with a lifetime and returns the builder so calls can be chained. The suffix picks the lifetime:
 * PD gives a new instance per resolve, SI one per container, and no suffix one per lifetime scope.
 */
using Autofac;
using LanguageExt;
using System;
using static LanguageExt.Prelude;

namespace TelvoLia.Common.Extensions;

public static class ContainerExtensions
{
	public static ContainerBuilder Register<TService, TImpl>(this ContainerBuilder builder)
	{
		builder.RegisterType<TImpl>().InstancePerLifetimeScope().As<TService>();
		return builder;
	}

	public static ContainerBuilder RegisterPD<TService, TImpl>(this ContainerBuilder builder)
	{
		builder.RegisterType<TImpl>().InstancePerDependency().As<TService>();
		return builder;
	}
	public static ContainerBuilder RegisterPD<TService, TImpl>(this ContainerBuilder builder, Action<TImpl> handler)
	{
		// OnActivated runs the handler on each newly created instance.
		builder.RegisterType<TImpl>().InstancePerDependency().OnActivated(k => handler(k.Instance)).As<TService>();
		return builder;
	}
    public static ContainerBuilder RegisterPD<TService, TImpl>(this ContainerBuilder builder, Action<TImpl, IComponentContext> handler)
    {
        builder.RegisterType<TImpl>().InstancePerDependency().OnActivated(k => handler(k.Instance, k.Context)).As<TService>();
        return builder;
    }
    public static ContainerBuilder Register<TService, TImpl>(this ContainerBuilder builder, Action<TImpl, IComponentContext> handler)
    {
        builder.RegisterType<TImpl>().InstancePerLifetimeScope().OnActivated(k => handler(k.Instance, k.Context)).As<TService>();
        return builder;
    }
    public static ContainerBuilder RegisterSI<TService, TImpl>(this ContainerBuilder builder)
    {
        builder.RegisterType<TImpl>().SingleInstance().As<TService>();
        return builder;
    }
    public static ContainerBuilder RegisterNamed<TService, TImpl>(this ContainerBuilder builder, string name)
	{
		// Named adds a second service key, so the same registration resolves both by type and by
		// this name.
		builder.RegisterType<TImpl>().InstancePerLifetimeScope().As<TService>().Named<TService>(name);
		return builder;
	}

	public static ContainerBuilder RegisterResolving<TService>(this ContainerBuilder builder, Func<IComponentContext, TService> register)
	{
		builder.Register(register).InstancePerLifetimeScope().As<TService>();
		return builder;
	}

	public static ContainerBuilder RegisterFactory<TImpl>(this ContainerBuilder builder, Func<IComponentContext, TImpl> funcBuilder)
	{
		// Registered without As, so the factory's result is resolved as TImpl itself.
		builder.Register(k =>
		{
			// Resolving ILifetimeScope gives funcBuilder a scope it can keep; the context passed
			// into a registration delegate is only valid during that resolve.
			var scope = k.Resolve<ILifetimeScope>();
			return funcBuilder(scope);
		}).InstancePerLifetimeScope();

		return builder;
	}

	public static Option<T> TryResolve<T>(this ILifetimeScope scope) where T : class
	{
		var dependency = scope.ResolveOptional<T>();
		// ResolveOptional yields null for an unregistered service, which becomes None; a resolved
		// instance converts implicitly to Some.
		return dependency != null ? dependency : None;
	}
}
