using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Abstractions.Agents;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Plugins.Services;
using ValraVan.Infrastructure.Agents;
using ValraVan.Plugin.Abstractions;
using ValraVan.Validation.Application;

namespace ValraVan.Infrastructure.Secrets;

/// <summary>Composition-root wiring for the encrypted Vault secret backend.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Vault-backed user-credential stack. The
    /// <see cref="VaultSecretStore"/> rides the host vault; <see cref="VaultUserCredentialResolver"/>
    /// is the production <see cref="IUserCredentialResolver"/>, reading credentials under
    /// <paramref name="vaultBasePath"/>.
    /// </summary>
    public static IServiceCollection AddUserCredentialStorage(
        this IServiceCollection services,
        string vaultBasePath = "tenants",
        TimeSpan? cacheTtl = null)
    {
        // TryAdd keeps any registration made earlier, so a host can substitute its own
        // implementation before calling this.
        services.TryAddSingleton<ISecretStore>(sp =>
        {
            var vault = sp.GetRequiredService<ISecretProvider>();
            var logger = sp.GetRequiredService<ILogger<VaultSecretStore>>();
            // The same cacheTtl is passed to the store and the resolver; null leaves the choice to
            // each of them.
            return new VaultSecretStore(vault, logger, cacheTtl);
        });

        services.TryAddSingleton<IUserCredentialResolver>(sp =>
        {
            var secretStore = sp.GetRequiredService<ISecretStore>();
            var log = sp.GetRequiredService<ILogger<VaultUserCredentialResolver>>();
            return new VaultUserCredentialResolver(secretStore, log, vaultBasePath, cacheTtl);
        });

        // Vault-backed configuration store, built on the same secret store.
        // IConfigurationReader/Writer/Observable each resolve to the one store instance.
        services.TryAddSingleton<IConfigurationStore>(sp =>
        {
            var secretStore = sp.GetRequiredService<ISecretStore>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            // The logger is optional here, unlike the other registrations, which require theirs.
            var log = sp.GetService<ILogger<VaultConfigurationStore>>();
            var tenants = sp.GetRequiredService<IWorkspaceTenant>();
            return new VaultConfigurationStore(secretStore, configuration, tenants, log);
        });

        // Per-tenant halt switch, Vault-backed.
        services.TryAddSingleton<ITenantHaltSwitch, VaultTenantHaltSwitch>();

        // These forward to the IConfigurationStore singleton, so a write through the writer is
        // seen by the reader and the observable. Registering the concrete type for each would
        // create separate instances.
        services.TryAddSingleton<IConfigurationReader>(
            sp => sp.GetRequiredService<IConfigurationStore>());
        services.TryAddSingleton<IConfigurationWriter>(
            sp => sp.GetRequiredService<IConfigurationStore>());
        services.TryAddSingleton<IConfigurationObservable>(
            sp => sp.GetRequiredService<IConfigurationStore>());

        return services;
    }
}
