using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VaultSharp;
using VaultSharp.V1.AuthMethods.Token;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Vault;

namespace ValraVan.Configuration.Vault.Extensions;

/// <summary>
/// Extension methods for configuring HashiCorp Vault as a secret provider.
/// </summary>
public static class VaultBuilderExtensions
{
    /// <summary>
    /// Adds HashiCorp Vault as a secret provider with the specified configuration.
    /// </summary>
    /// <param name="builder">Secret management builder</param>
    /// <param name="configure">Vault options configuration</param>
    /// <returns>Secret management builder for chaining</returns>
    public static SecretManagementBuilder UseVault(
        this SecretManagementBuilder builder,
        Action<VaultOptions> configure)
    {
        var options = new VaultOptions();
        configure(options);

        // Store options in DI
        builder.Services.Configure<VaultOptions>(configure);

        // Register VaultClient (shared instance)
        builder.Services.TryAddSingleton<IVaultClient>(sp =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<VaultOptions>>().Value;
            return VaultClientFactory.Create(opts);
        });

        // Register secret provider service
        builder.Services.AddSingleton<ISecretResolver, VaultSecretResolver>();

        return builder;
    }

    /// <summary>
    /// Adds HashiCorp Vault as a secret provider with configuration from configuration section.
    /// </summary>
    /// <param name="builder">Secret management builder</param>
    /// <param name="sectionName">Configuration section name (default: "Vault")</param>
    /// <returns>Secret management builder for chaining</returns>
    public static SecretManagementBuilder UseVault(
        this SecretManagementBuilder builder,
        string sectionName = "Vault")
    {
        return builder.UseVault(options =>
        {
            // The binding reads builder.Configuration each time the delegate runs, which is once
            // during registration and once at options resolution.
            builder.Configuration.GetSection(sectionName).Bind(options);
        });
    }

    /// <summary>
    /// Adds HashiCorp Vault as a secret provider with configuration from configuration section.
    /// </summary>
    /// <param name="builder">Secret management builder</param>
    /// <param name="configuration">Configuration to read from</param>
    /// <param name="sectionName">Configuration section name (default: "Vault")</param>
    /// <returns>Secret management builder for chaining</returns>
    public static SecretManagementBuilder UseVault(
        this SecretManagementBuilder builder,
        IConfiguration configuration,
        string sectionName = "Vault")
    {
        return builder.UseVault(options =>
        {
            // A missing section binds nothing and leaves the defaults in place.
            configuration.GetSection(sectionName).Bind(options);
        });
    }
}
