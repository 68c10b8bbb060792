using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Saga;

/// <summary>Registers the step runner of a ledger-driven (orchestrated) saga.</summary>
public static class SagaStepServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="ISagaStepRunner{TState,TContext}"/>, the actions declared on
    /// <paramref name="configureResolver"/> and, unless one is registered already, an in-memory
    /// state store.
    /// </summary>
    public static IServiceCollection AddDispatchSagaSteps<TState, TContext>(
        this IServiceCollection services,
        Action<SagaStepResolverBuilder<TContext>> configureResolver,
        Action<SagaStepOptions>? configure = null)
        where TState : class, IOrchestratedSagaState, new()
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureResolver);

        var options = new SagaStepOptions();
        configure?.Invoke(options);

        var builder = new SagaStepResolverBuilder<TContext>();
        configureResolver(builder);
        services.AddSingleton<ISagaStepResolver<TContext>>(builder.Build());

        // An instance registration, so a later AddDispatchSaga reuses the same registry.
        if (!services.Any(d => d.ServiceType == typeof(SagaRegistry)))
            services.AddSingleton(new SagaRegistry());
        services.TryAddSingleton<KeyedAsyncLock>();
        services.TryAddSingleton<ISagaStateStore<TState>, InMemorySagaStateStore<TState>>();
        services.TryAddSingleton<ISagaStepRunner<TState, TContext>>(sp => new SagaStepRunner<TState, TContext>(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<KeyedAsyncLock>(),
            options,
            sp.GetRequiredService<SagaRegistry>(),
            sp.GetRequiredService<ILogger<SagaStepRunner<TState, TContext>>>()));

        return services;
    }
}
