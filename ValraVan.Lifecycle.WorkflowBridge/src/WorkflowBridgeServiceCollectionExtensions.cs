using ValraVan.Lifecycle.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.Lifecycle.WorkflowBridge;

/// <summary>
/// Service-collection registrations for the case-backed lifecycle engine.
/// </summary>
public static class WorkflowBridgeServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="WorkflowBackedLifecycleEngine"/> as the scoped
    /// <see cref="ILifecycleEnginePort"/> implementation, replacing any prior
    /// binding.
    /// </summary>
    public static IServiceCollection AddCaseBackedLifecycleEngine(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Removing earlier bindings first makes this the only ILifecycleEnginePort, so resolving a
        // single instance cannot pick up another implementation.
        services.RemoveAll<ILifecycleEnginePort>();
        // Scoped lifetime; the engine keeps its dependencies as fields, so those must resolve
        // within the same scope.
        services.AddScoped<ILifecycleEnginePort, WorkflowBackedLifecycleEngine>();

        return services;
    }
}
