using System;
using Dispatch.IO.Saga;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.Saga;

/// <summary>
/// Wiring for the authored-saga step executor. Kept separate from
/// <c>SagaRuntimeServiceCollectionExtensions</c>: this module deliberately carries no
/// assembly-scanning registration method. Resolution is by the explicit kind catalogue,
/// behind a <see cref="CatalogStepResolver"/>.
/// </summary>
public static class SagaServiceCollectionExtensions
{
    /// <summary>
    /// Registers the interpreter's execution services into a consuming host, on top of
    /// the saga runtime and the host's own work item state configuration.
    /// </summary>
    /// <remarks>
    /// The host still calls <c>AddDispatchWorkItemState&lt;InterpretedSagaState, ...&gt;</c>
    /// itself — that registration is what registers the state, its provider, and the
    /// repository convention the start service resolves, and the state carries the
    /// host's connection string and schema.
    /// </remarks>
    public static IServiceCollection AddInterpretedSaga(
        this IServiceCollection services,
        Action<SagaStepOptions>? options = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps a resolver the host registered earlier instead of replacing it.
        services.TryAddScoped<CatalogStepResolver>();
        // Forwarding to the concrete registration gives the interface and the concrete type one
        // shared instance per scope, not two separate resolvers.
        services.AddScoped<ISagaStepResolver<SagaExecutionContext>>(
            sp => sp.GetRequiredService<CatalogStepResolver>());

        // Nothing hand-registered: the declarations come off the saga state's own
        // payloads.
        services.AddDispatchSagaSteps<InterpretedSagaState, SagaExecutionContext>(
            configureResolver: _ => { },
            options);

        return services;
    }
}
