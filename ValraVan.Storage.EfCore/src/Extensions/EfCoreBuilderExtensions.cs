using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Storage.EfCore.Extensions;

/// <summary>
/// EF Core builder extensions for StorageBuilder.
/// </summary>
public static class EfCoreBuilderExtensions
{
    /// <summary>
    /// Configures the storage builder to use EF Core with the specified context type.
    /// </summary>
    /// <typeparam name="TContext">The DbContext type to use.</typeparam>
    /// <param name="builder">The storage builder.</param>
    /// <param name="configure">Configuration action for the DbContext options.</param>
    /// <returns>The builder for further configuration.</returns>
    public static StorageBuilder UseEfCore<TContext>(
        this StorageBuilder builder,
        Action<DbContextOptionsBuilder> configure) where TContext : DbContext
    {
        // Singleton options, so the singleton factory below can use them too.
        builder.Services.AddDbContext<TContext>(configure, ServiceLifetime.Scoped, ServiceLifetime.Singleton);
        builder.Services.AddDbContextFactory<TContext>(configure);
        // Registering the concrete context as DbContext lets services that take the base type
        // share the scoped instance.
        builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<TContext>());

        builder.Services.AddScoped(typeof(IRepository<>), typeof(EfCoreRepository<>));
        builder.Services.AddScoped<IEventStore, EfCoreEventStore>();
        builder.Services.AddScoped<IStagedWriteTracker, EfCoreStagedWriteTracker<TContext>>();
        builder.Services.AddScoped<IDeadLetterStore, EfCoreDeadLetterStore>();
        builder.Services.AddScoped<IUnitOfWork, EfCoreUnitOfWork>();

        // TryAddEnumerable prevents a second UseEfCore call from registering the initializer
        // twice; a singleton is fine because it opens its own scope for the context.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, StorageInitializationService>());

        builder.HasWriteModel = true;
        return builder;
    }
}
