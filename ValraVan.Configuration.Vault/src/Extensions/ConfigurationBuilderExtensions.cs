using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValraVan.Configuration.Vault.Extensions;

/// <summary>
/// Extension methods for IConfigurationBuilder with fail-fast approach.
/// </summary>
public static class ConfigurationBuilderExtensions
{
    /// <summary>
    /// Adds HashiCorp Vault as a TERMINAL configuration source.
    /// This MUST be the LAST source - any secret placeholders left unresolved will cause errors.
    /// </summary>
    /// <param name="builder">Configuration builder</param>
    /// <param name="configure">Vault options configuration</param>
    /// <param name="loggerFactory">Optional logger factory for internal logging</param>
    public static IConfigurationBuilder AddVault(
        this IConfigurationBuilder builder,
        Action<VaultOptions> configure,
        ILoggerFactory? loggerFactory = null)
    {
        // The options are built and validated before the source is added, so invalid settings
        // throw here and leave the builder unchanged.
        var options = new VaultOptions();
        configure(options);
        options.Validate();

        // The source always receives a non-null factory. Without one, logging goes to the null
        // logger.
        loggerFactory ??= NullLoggerFactory.Instance;

        var source = new VaultConfigurationSource(options, loggerFactory);
        builder.Add(source);
        return builder;
    }

    /// <summary>
    /// Adds HashiCorp Vault as a TERMINAL configuration source with configuration section binding.
    /// This MUST be the LAST source - any secret placeholders left unresolved will cause errors.
    /// </summary>
    /// <param name="builder">Configuration builder</param>
    /// <param name="configurationSection">Configuration section containing Vault options</param>
    /// <param name="loggerFactory">Optional logger factory for internal logging</param>
    public static IConfigurationBuilder AddVault(
        this IConfigurationBuilder builder,
        IConfigurationSection configurationSection,
        ILoggerFactory? loggerFactory = null)
    {
        var options = new VaultOptions();
        // Bind only sets properties that are present in the section. Anything absent keeps its
        // VaultOptions default, and an empty section leaves every property at its default.
        configurationSection.Bind(options);
        options.Validate();

        loggerFactory ??= NullLoggerFactory.Instance;

        var source = new VaultConfigurationSource(options, loggerFactory);
        builder.Add(source);
        return builder;
    }
}
