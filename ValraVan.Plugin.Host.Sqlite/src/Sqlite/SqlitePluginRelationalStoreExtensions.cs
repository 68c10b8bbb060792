using System;
using ValraVan.Plugin.Abstractions.Storage;
using ValraVan.Plugin.Host.Sqlite.Storage;
using ValraVan.Plugin.Host.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.Host.Sqlite;

/// <summary>
/// Extension that registers the SQLite plugin-relational-storage factory
/// onto the DI container.
/// </summary>
public static class SqlitePluginRelationalStoreExtensions
{
    /// <summary>
    /// Register <see cref="SqlitePluginRelationalStoreFactory"/> as
    /// <see cref="IPluginRelationalStoreFactory"/>. Reads the host database
    /// path from <c>ConnectionStrings:Sqlite</c> on first use.
    /// </summary>
    public static IServiceCollection AddSqlitePluginRelationalStore(
        this IServiceCollection services)
    {
        // A null collection throws here, before anything is registered.
        ArgumentNullException.ThrowIfNull(services);

        // Singleton: the factory's connection-string cache is shared by
        // every store it creates.
        services.AddSingleton<IPluginRelationalStoreFactory>(
            sp => new SqlitePluginRelationalStoreFactory(
                sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()));

        // Moves a plugin's SQLite databases between tenants.
        services.AddSingleton<IPluginTenantStorageMover, SqlitePluginTenantStorageMover>();

        return services;
    }
}
