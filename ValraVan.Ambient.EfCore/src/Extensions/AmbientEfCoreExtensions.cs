namespace ValraVan.Ambient.EfCore.Extensions;

using ValraVan.Storage.EfCore;
using ValraVan.Ambient.DataSource;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>
/// Provides extension methods for registering AmbientEf Core storage components and services in an IServiceCollection.
/// </summary>
/// <remarks>These extension methods enable streamlined configuration of data sources, storage backends, and event
/// stores for applications using Entity Framework Core, supporting both default and custom DbContext types.
/// Registration is composable.</remarks>
public static class AmbientEfCoreExtensions
{
    /// <summary>
    /// Registers Ambient Entity Framework Core services, data sources, and storage backends for dependency injection.
    /// </summary>
    /// <param name="services">The service collection to which the Ambient Entity Framework Core services will be added.</param>
    /// <param name="configure">An optional delegate to configure Ambient Entity Framework Core options, such as migration and query settings.</param>
    /// <returns>The same service collection instance, enabling fluent chaining of service registrations.</returns>
    public static IServiceCollection AddAmbientEfCore(
        this IServiceCollection services,
        Action<AmbientEfCoreOptions>? configure = null)
    {
        // The options are built and configured here but not read anywhere in this method, so
        // setting them has no effect on the registrations below.
        var options = new AmbientEfCoreOptions();
        configure?.Invoke(options);

        // Register the storage backend for generic ValraVanDbContext
        services.TryAddScoped<IStorageBackend<ValraVanDbContext>, EfCoreStorageBackend>();
        // The non-generic interface resolves to the generic registration, so both share one
        // backend per scope.
        services.TryAddScoped<IStorageBackend>(sp => sp.GetRequiredService<IStorageBackend<ValraVanDbContext>>());

        // Register enterprise data source
        services.TryAddScoped<IEnterpriseDataSource>(sp =>
        {
            // This requires an ValraVanDbContext, an IEventStore and an IPublisher to be registered
            // elsewhere; otherwise resolution throws. The semantic and cache backends are optional
            // and may be null.
            var context = sp.GetRequiredService<ValraVanDbContext>();
            var eventStore = sp.GetRequiredService<IEventStore>();
            var publisher = sp.GetRequiredService<Dispatch.IPublisher>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<EfCoreEnterpriseDataSource>>();
            var semanticBackend = sp.GetService<ISemanticStorageBackend>();
            var cacheBackend = sp.GetService<ICacheStorageBackend>();

            return new EfCoreEnterpriseDataSource(
                context, eventStore, publisher, logger, semanticBackend, cacheBackend);
        });

        // Register forwarding interfaces
        AddEnterpriseDataSourceForwards(services);

        return services;
    }

    /// <summary>
    /// Registers Ambient EF Core services, storage backends, and event stores for the specified database context type.
    /// </summary>
    /// <typeparam name="TContext">The type of database context to use, which must derive from ValraVanDbContext.</typeparam>
    /// <param name="services">The service collection to which the Ambient EF Core services will be added.</param>
    /// <param name="configure">An optional delegate to configure Ambient EF Core options, such as migration and query behavior.</param>
    /// <returns>The same service collection instance, enabling fluent chaining of service registrations.</returns>
    public static IServiceCollection AddAmbientEfCore<TContext>(
        this IServiceCollection services,
        Action<AmbientEfCoreOptions>? configure = null)
        where TContext : ValraVanDbContext
    {
        var options = new AmbientEfCoreOptions();
        configure?.Invoke(options);

        // Storage backend for the generic ValraVanDbContext
        services.TryAddScoped<IStorageBackend<ValraVanDbContext>>(sp =>
        {
            // The backend is built over TContext. That context is also the one passed to the event
            // store and the data source, so all three share one context per scope.
            var context = sp.GetRequiredService<TContext>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<EfCoreStorageBackend>>();
            return new EfCoreStorageBackend(context, logger);
        });

        // Register the non-generic base interface
        services.TryAddScoped<IStorageBackend>(sp => sp.GetRequiredService<IStorageBackend<ValraVanDbContext>>());

        // Kernel event store over EF Core
        services.TryAddScoped<IEventStore>(sp => new ValraVan.Storage.EfCore.EfCoreEventStore(sp.GetRequiredService<TContext>(), null, null, null, null));

        // Ambient enterprise data source wraps the real ValraVanDbContext
        // (TContext is guaranteed to be or derive from ValraVanDbContext)
        services.TryAddScoped<IEnterpriseDataSource>(sp =>
        {
            // The cast always succeeds, because of the constraint that TContext derives from
            // ValraVanDbContext.
            var context = (ValraVanDbContext)(object)sp.GetRequiredService<TContext>();
            var eventStore = sp.GetRequiredService<IEventStore>();
            var publisher = sp.GetRequiredService<Dispatch.IPublisher>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<EfCoreEnterpriseDataSource>>();
            var semanticBackend = sp.GetService<ISemanticStorageBackend>();
            var cacheBackend = sp.GetService<ICacheStorageBackend>();

            return new EfCoreEnterpriseDataSource(
                context, eventStore, publisher, logger, semanticBackend, cacheBackend);
        });

        // Register forwarding interfaces pointing to the same enterprise data source
        AddEnterpriseDataSourceForwards(services);

        return services;
    }

    /// <summary>
    /// Because every registration uses TryAdd, the first registration wins. Calling both overloads,
    /// or registering these services earlier, keeps the earlier ones.
    /// </summary>
    internal static void AddEnterpriseDataSourceForwards(IServiceCollection services)
    {
        // Forward IEntityRepositories to IEnterpriseDataSource
        services.TryAddScoped<IEntityRepositories>(sp =>
            sp.GetRequiredService<IEnterpriseDataSource>());

        // Forward IEventSourcingBackend to IEnterpriseDataSource
        services.TryAddScoped<IEventSourcingBackend>(sp =>
            sp.GetRequiredService<IEnterpriseDataSource>());

        // Forward IAuxiliaryBackends to IEnterpriseDataSource
        services.TryAddScoped<IAuxiliaryBackends>(sp =>
            sp.GetRequiredService<IEnterpriseDataSource>());

        // Forward IDataSourceDiagnostics to IEnterpriseDataSource
        services.TryAddScoped<IDataSourceDiagnostics>(sp =>
            sp.GetRequiredService<IEnterpriseDataSource>());
    }
}
