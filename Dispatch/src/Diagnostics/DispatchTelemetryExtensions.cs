using Dispatch;
using Dispatch.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.Diagnostics;

/// <summary>
/// Extension methods for enabling Dispatch telemetry.
/// Call after <c>AddDispatch()</c> to wrap the resolved <see cref="IMediator"/>
/// with <see cref="TelemetryMediator"/>, which emits OpenTelemetry
/// <see cref="DispatchDiagnostics.ActivitySource"/> activities and
/// <see cref="DispatchDiagnostics.Meter"/> metrics.
/// </summary>
public static class DispatchTelemetryExtensions
{
    /// <summary>
    /// Enables OpenTelemetry instrumentation for Dispatch.
    /// The registered <see cref="IMediator"/> is wrapped to emit activities and metrics,
    /// and <see cref="ISender"/>, <see cref="IPublisher"/> and <see cref="IRequester"/>
    /// are re-pointed to the wrapped instance.
    /// </summary>
    /// <example>
    /// <code>
    /// services
    ///     .AddDispatch()
    ///     .AddDispatchTelemetry();
    /// </code>
    /// </example>
    public static IServiceCollection AddDispatchTelemetry(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Find the concrete IMediator registration.
        // AddDispatch() registers it as a ServiceDescriptor so we can retrieve
        // the implementation factory and wrap it.
        ServiceDescriptor? descriptor = null;

        // The scan runs from the end because the last IMediator registration wins at resolution,
        // so that is the one to wrap.
        for (var i = services.Count - 1; i >= 0; i--)
        {
            if (services[i].ServiceType == typeof(IMediator))
            {
                descriptor = services[i];
                break;
            }
        }

        if (descriptor is null)
        {
            throw new InvalidOperationException(
                "AddDispatch() must be called before AddDispatchTelemetry(). " +
                "If using a custom IMediator registration, call AddDispatchTelemetry() after it.");
        }

        // Extract the inner factory before removing the descriptor
        var innerFactory = BuildInnerFactory(descriptor);
        var lifetime = descriptor.Lifetime;

        // Replace the IMediator registration with a telemetry-wrapped version
        services.Remove(descriptor);
        // The wrapper keeps the original lifetime, so scoped or singleton behaviour does not
        // change.
        services.Add(ServiceDescriptor.Describe(
            typeof(IMediator),
            sp => new TelemetryMediator(innerFactory(sp)),
            lifetime));

        // Re-point ISender, IRequester, IPublisher to the new wrapped IMediator
        ReplaceWithMediatorAlias(services, typeof(ISender));
        ReplaceWithMediatorAlias(services, typeof(IRequester));
        ReplaceWithMediatorAlias(services, typeof(IPublisher));

        return services;
    }

    private static Func<IServiceProvider, IMediator> BuildInnerFactory(ServiceDescriptor descriptor)
    {
        if (descriptor.ImplementationFactory is not null)
        {
            // The descriptor is captured in the closure, so the original factory still runs after
            // the descriptor leaves the collection.
            return sp => (IMediator)descriptor.ImplementationFactory(sp);
        }

        if (descriptor.ImplementationType is not null)
        {
            var type = descriptor.ImplementationType;
            // ActivatorUtilities builds the type directly; resolving IMediator here would recurse
            // into the wrapper.
            return sp => (IMediator)ActivatorUtilities.CreateInstance(sp, type);
        }

        // The remaining case is a registered instance; every wrapper created then shares that
        // single inner object.
        var instance = (IMediator)descriptor.ImplementationInstance!;
        return _ => instance;
    }

    private static void ReplaceWithMediatorAlias(IServiceCollection services, Type serviceType)
    {
        for (var i = services.Count - 1; i >= 0; i--)
        {
            if (services[i].ServiceType == serviceType)
            {
                var lifetime = services[i].Lifetime;
                // Only the last registration of each alias type is replaced; earlier ones stay and
                // still show up in GetServices.
                services.RemoveAt(i);
                services.Add(ServiceDescriptor.Describe(
                    serviceType,
                    sp => sp.GetRequiredService<IMediator>(),
                    lifetime));
                break;
            }
        }
    }
}
