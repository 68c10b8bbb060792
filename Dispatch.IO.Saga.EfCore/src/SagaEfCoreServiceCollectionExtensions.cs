using Dispatch.IO.Saga;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// Registration for the Saga durability stores and the Saga reaper.
/// </summary>
public static class SagaEfCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the durable timeout and tombstone stores bound to the application's
    /// <typeparamref name="TContext"/>. Pair with <see cref="AddDispatchSagaEfCoreState{TContext,TState}"/>
    /// per saga state type.
    /// </summary>
    /// <typeparam name="TContext">The application's durable context (its model maps the Saga entities).</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="configureDb">
    /// The provider configuration for <typeparamref name="TContext"/>; pass <c>null</c> when the
    /// application registers the context itself.
    /// </param>
    public static IServiceCollection AddDispatchSagaEfCore<TContext>(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder>? configureDb = null)
        where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(services);

        // The durable stores carry no scoped state themselves, so they are singletons that
        // open their own short-lived scope per operation. The application may already provide
        // the context (e.g. via AddDbContext with its options); the stores then use that registration.
        if (configureDb is not null)
        {
            // Both context and options are scoped, matching the per-operation scopes the singleton
            // stores open.
            services.AddDbContext<TContext>(
                configureDb,
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);
        }

        // TryAdd keeps any store the application registered earlier; calling this twice does not
        // duplicate it.
        services.TryAddSingleton<ISagaTimeoutStore, EfCoreSagaTimeoutStore<TContext>>();
        services.TryAddSingleton<ISagaTombstoneStore, EfCoreSagaTombstoneStore<TContext>>();

        return services;
    }

    /// <summary>
    /// Registers the durable <see cref="ISagaStateStore{TState}"/> for one saga state type,
    /// resolving the application's <typeparamref name="TContext"/> from the enclosing scope.
    /// </summary>
    /// <typeparam name="TContext">The application's durable context (its model maps the Saga entities).</typeparam>
    /// <typeparam name="TState">The saga's state type.</typeparam>
    /// <param name="services">The service collection.</param>
    public static IServiceCollection AddDispatchSagaEfCoreState<TContext, TState>(
        this IServiceCollection services)
        where TContext : DbContext
        where TState : class, ISagaState
    {
        ArgumentNullException.ThrowIfNull(services);

        // Scoped: the caller's scope owns the DbContext's lifetime; the store never disposes it.
        services.TryAddScoped<ISagaStateStore<TState>>(sp =>
            new EfCoreSagaStateStore<TState>(sp.GetRequiredService<TContext>()));

        return services;
    }

    /// <summary>
    /// Registers the saga reaper: its validated options, the EF Core reaper, a hosted
    /// service driving it, and its health check.
    /// </summary>
    public static IServiceCollection AddDispatchSagaReaper<TContext>(
        this IServiceCollection services,
        Action<SagaReaperOptions>? configure = null)
        where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(services);

        // Options are built and validated once at registration, so invalid settings fail at
        // startup and later configuration changes are not seen.
        var options = new SagaReaperOptions();
        configure?.Invoke(options);
        options.Validate();
        services.AddSingleton(options);

        services.TryAddSingleton<ISagaReaper, EfCoreSagaReaper<TContext>>();
        // Registered as a concrete singleton and exposed as the hosted service, so the health
        // check can resolve the same running instance.
        services.AddSingleton<SagaReaperService>();
        services.AddHostedService(sp => sp.GetRequiredService<SagaReaperService>());
        // AddHealthChecks is additive; calling this method twice registers the same check name
        // twice.
        services.AddHealthChecks().AddCheck<SagaReaperHealthCheck>("dispatch-io-saga-reaper");
        return services;
    }
}
