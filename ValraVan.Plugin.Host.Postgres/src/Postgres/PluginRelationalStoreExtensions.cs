using ValraVan.Plugin.Host.Storage;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Postgres;

/// <summary>DI registration for the Postgres-backed relational plugin store + provisioner.</summary>
public static class PluginRelationalStoreExtensions
{
    /// <summary>
    /// Registers the Postgres implementations of <see cref="IPluginRelationalStoreFactory"/> and
    /// <see cref="IPluginDatabaseProvisioner"/>. Both resolve to null unless a
    /// <see cref="ValraVan.Configuration.Abstractions.ISecretProvider"/> is in the container.
    /// </summary>
    public static IServiceCollection AddPluginRelationalStore(this IServiceCollection services)
    {
        System.ArgumentNullException.ThrowIfNull(services);

        // A missing ISecretProvider makes both registrations resolve to null rather than throw, so
        // consumers must null-check.
        services.AddSingleton<IPluginRelationalStoreFactory>(sp =>
        {
            // Relational storage requires a secret provider; without one this resolves to null.
            var secretProvider = sp.GetService<ISecretProvider>();
            if (secretProvider is null) return null!;
            return new PluginRelationalStoreFactoryImpl(
                secretProvider,
                sp.GetRequiredService<IConfiguration>());
        });

        services.AddSingleton<IPluginDatabaseProvisioner>(sp =>
        {
            var secretProvider = sp.GetService<ISecretProvider>();
            if (secretProvider is null) return null!;
            return new PluginDatabaseProvisioner(
                secretProvider,
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<ILogger<PluginDatabaseProvisioner>>(),
                sp.GetServices<ValraVan.Storage.Abstractions.IPluginSchemaContributor>());
        });

        return services;
    }
}
