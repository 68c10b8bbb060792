using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VaultSharp;
using VaultSharp.V1.AuthMethods.Token;
using ValraVan.Configuration.Vault.Extensions;

namespace ValraVan.Configuration.Vault.Extensions;

/// <summary>
/// Extension methods for configuring HashiCorp Vault as a secret provider.
/// </summary>
public static class VaultConfigurationBuilderExtensions
{
    /// <summary>
    /// Adds HashiCorp Vault as a secret provider with the specified configuration.
    /// </summary>
    /// <param name="builder">ValraVan configuration builder</param>
    /// <param name="configureOptions">Vault options configuration</param>
    /// <returns>ValraVan configuration builder for chaining</returns>
    public static ValraVanConfigurationBuilder UseVaultSecretsStore(
        this ValraVanConfigurationBuilder builder,
        Action<VaultOptions> configureOptions)
    {
        var options = new VaultOptions();
        configureOptions(options);
        // Validation runs before any service is registered, so invalid options throw without
        // leaving partial registrations.
        options.Validate();

        // Store options in DI for runtime access
        builder.Services.Configure<VaultOptions>(configureOptions);

        // Register VaultClient (shared instance)
        builder.Services.TryAddSingleton<IVaultClient>(sp =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<VaultOptions>>().Value;
            return VaultClientFactory.Create(opts);
        });

        // Register both generic and database credential providers
        builder.Services.AddSingleton<ISecretProvider, VaultSharpSecretProvider>();
        // This resolves the ISecretProvider singleton, which is the last one registered, and casts
        // it. Both interfaces then share one instance. If that provider does not implement
        // IDatabaseCredentialProvider, resolution throws InvalidCastException.
        builder.Services.AddSingleton<IDatabaseCredentialProvider>(sp =>
            (IDatabaseCredentialProvider)sp.GetRequiredService<ISecretProvider>());
        // TryAdd keeps a resolver that was registered earlier.
        builder.Services.TryAddSingleton<ISecretResolver, VaultSecretResolver>();

        // Also add to IConfiguration as a TERMINAL source
        if (builder.ConfigurationBuilder != null)
        {
            // The values are copied from the snapshot taken above, so the delegate is not run a
            // third time. AddVault validates the copy again.
            builder.ConfigurationBuilder.AddVault(opt =>
            {
                // Copy same options
                opt.Address = options.Address;
                opt.Token = options.Token;
                opt.MountPoint = options.MountPoint;
                opt.KvVersion = options.KvVersion;
                opt.DefaultTTL = options.DefaultTTL;
                opt.MinimumTTL = options.MinimumTTL;
                opt.UseCacheFallbackOnError = options.UseCacheFallbackOnError;
                opt.MaxRetries = options.MaxRetries;
                opt.RetryDelay = options.RetryDelay;
                opt.RoleId = options.RoleId;
                opt.SecretId = options.SecretId;
                opt.Namespace = options.Namespace;
                opt.Timeout = options.Timeout;
                opt.RequireHttps = options.RequireHttps;
                opt.ValidateCertificate = options.ValidateCertificate;
                opt.CaCertificatePath = options.CaCertificatePath;
                // TenantAuthMappings not supported in IConfiguration source
            });
        }

        return builder;
    }

    /// <summary>
    /// Adds HashiCorp Vault as a secret provider with configuration from configuration section.
    /// </summary>
    /// <param name="builder">ValraVan configuration builder</param>
    /// <param name="configurationSection">Configuration section path (default: "Vault")</param>
    /// <returns>ValraVan configuration builder for chaining</returns>
    /// <exception cref="InvalidOperationException">Thrown when configuration section is not found</exception>
    public static ValraVanConfigurationBuilder UseVaultSecretsStore(
        this ValraVanConfigurationBuilder builder,
        string configurationSection = "Vault")
    {
        var configSection = builder.Configuration.GetSection(configurationSection);

        // GetSection never returns null, so a missing section is detected by having no children. A
        // section that holds only a scalar value also counts as missing.
        if (!configSection.GetChildren().Any())
        {
            throw new InvalidOperationException(
                $"Configuration section '{configurationSection}' not found.");
        }

        // The section is bound once here. The lambda below copies this snapshot, so any later
        // change to the section is not seen when the options are resolved.
        var options = new VaultOptions();
        configSection.Bind(options);

        return builder.UseVaultSecretsStore(opt =>
        {
            opt.Address = options.Address;
            opt.Token = options.Token;
            opt.MountPoint = options.MountPoint;
            opt.KvVersion = options.KvVersion;
            opt.DefaultTTL = options.DefaultTTL;
            opt.MinimumTTL = options.MinimumTTL;
            opt.UseCacheFallbackOnError = options.UseCacheFallbackOnError;
            opt.MaxRetries = options.MaxRetries;
            opt.RetryDelay = options.RetryDelay;
            opt.RoleId = options.RoleId;
            opt.SecretId = options.SecretId;
            opt.Namespace = options.Namespace;
            opt.Timeout = options.Timeout;
            opt.ValidateCertificate = options.ValidateCertificate;
            opt.CaCertificatePath = options.CaCertificatePath;
            opt.RequireHttps = options.RequireHttps;
            opt.TenantAuthMappings = options.TenantAuthMappings;
        });
    }

    /// <summary>
    /// Adds HashiCorp Vault as a secret provider using default "Vault" configuration section.
    /// </summary>
    /// <param name="builder">ValraVan configuration builder</param>
    /// <returns>ValraVan configuration builder for chaining</returns>
    public static ValraVanConfigurationBuilder UseVaultSecretsStore(
        this ValraVanConfigurationBuilder builder)
    {
        // This is the same as passing the default section name explicitly.
        return builder.UseVaultSecretsStore("Vault");
    }
}
