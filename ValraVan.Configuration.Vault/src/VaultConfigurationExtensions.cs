using ValraVan.Configuration.Vault.Extensions;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Extension methods for IConfigurationBuilder to add Vault as a configuration provider.
/// </summary>
public static class VaultConfigurationExtensions
{
    /// <summary>
    /// Adds Vault as a configuration provider with the specified options.
    /// Use this in Full SDK scenarios where Vault is the only configuration source.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configureOptions">A delegate to configure Vault options.</param>
    /// <returns>The configuration builder with Vault registered.</returns>
    public static IConfigurationBuilder AddVault(this IConfigurationBuilder builder, Action<VaultOptions> configureOptions)
    {
        // Delegates to an overload taking a second argument that is not shown here, so the order
        // in which sources are added is decided there.
        return builder.AddVault(configureOptions, null);
    }

    /// <summary>
    /// Adds Vault as a configuration provider from "Vault" section in appsettings.
    /// Use this in Simple SDK scenarios where Vault credentials are in appsettings.json.
    /// 
    /// IMPORTANT: This method must be called AFTER appsettings.json is added to the configuration builder.
    /// The Vault provider lazily resolves $nhv: references by reading from previously configured sources.
    /// 
    /// Example:
    /// <code>
    /// var builder = WebApplication.CreateBuilder(args);
    /// 
    /// // appsettings.json must be added BEFORE AddVault()
    /// builder.AddJsonFile("appsettings.json");
    /// 
    /// // Use section-based Vault configuration (reads from appsettings.json)
    /// builder.AddVault("Vault");
    /// </code>
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="configurationSection">The configuration section name (default: "Vault").</param>
    /// <returns>The configuration builder with Vault registered.</returns>
    public static IConfigurationBuilder AddVault(this IConfigurationBuilder builder, string configurationSection = "Vault")
    {
        // General configuration data is stored in built configuration tree
        var vaultConfig = builder.Build().GetSection(configurationSection);
        
        // An absent or empty section leaves the builder unchanged, so calling this without any
        // Vault settings is harmless.
        if (!vaultConfig.GetChildren().Any())
        {
            // Returning the same builder keeps the call chainable whether or not Vault was added.
            return builder;
        }

        // Bind to VaultOptions
        var options = new VaultOptions();
        // Binding onto a fresh VaultOptions keeps every default for keys the section omits, such
        // as MountPoint "secret" and KvVersion 2.
        vaultConfig.Bind(options);

        // Only add Vault provider if we have valid configuration
        if (string.IsNullOrEmpty(options.Address) ||
            (string.IsNullOrEmpty(options.Token) &&
             (string.IsNullOrEmpty(options.RoleId) || string.IsNullOrEmpty(options.SecretId))))
        {
            // Either a token or both RoleId and SecretId enable the provider here; a section
            // lacking both is skipped without error.
            return builder;
        }

        // Validate options
        options.Validate();

        // Add Vault provider with loaded options
        return builder.AddVault(opt =>
        {
            // Each option is copied by hand, so a new VaultOptions property must be added to this
            // list or it is silently dropped.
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
            opt.CaCertificatePath = options.CaCertificatePath;
            opt.ValidateCertificate = options.ValidateCertificate;
            opt.TenantAuthMappings = options.TenantAuthMappings;
        });
    }

    /// <summary>
    /// Adds Vault as a configuration provider from a connection string.
    /// Use this in Full SDK scenarios where Vault credentials are in a connection string.
    ///
    /// IMPORTANT: This method must be called AFTER other configuration sources are added.
    /// The Vault provider lazily resolves $nhv: references by reading from previously configured sources.
    /// 
    /// Connection string format: "http://your-token@localhost:8200/secret"
    /// 
    /// Example:
    /// <code>
    /// var builder = WebApplication.CreateBuilder(args);
    /// var connectionString = builder.Configuration.GetConnectionString("Vault");
    /// 
    /// // Add appsettings.json first
    /// builder.AddJsonFile("appsettings.json");
    /// 
    /// // Then add Vault using connection string
    /// builder.AddVaultFromConnectionString(connectionString);
    /// </code>
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <param name="connectionString">The Vault connection string.</param>
    /// <returns>The configuration builder with Vault registered.</returns>
    public static IConfigurationBuilder AddVaultFromConnectionString(this IConfigurationBuilder builder, string connectionString)
    {
        // A malformed string makes the Uri constructor throw, so bad input fails here rather than
        // later.
        var options = ParseConnectionString(connectionString);
        return builder.AddVault(opt =>
        {
            // Only address, token and mount point come from the connection string; every other
            // option keeps its default, including RequireHttps true.
            opt.Address = options.Address;
            opt.Token = options.Token;
            opt.MountPoint = options.MountPoint;
        });
    }

    /// <summary>
    /// Parses a Vault connection string into VaultOptions.
    /// </summary>
    private static VaultOptions ParseConnectionString(string connectionString)
    {
        // The string must be an absolute URI, or the Uri constructor throws.
        var uri = new Uri(connectionString);
        return new VaultOptions
        {
            Address = $"{uri.Scheme}://{uri.Host}:{uri.Port}",
            Token = uri.UserInfo,
            MountPoint = uri.AbsolutePath.TrimStart('/')
        };
    }
}
