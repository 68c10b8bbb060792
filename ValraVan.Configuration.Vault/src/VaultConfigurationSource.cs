using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Configuration source that provides access to secrets stored in HashiCorp Vault.
/// Implements IConfigurationSource to create a VaultConfigurationProvider.
/// </summary>
public class VaultConfigurationSource : IConfigurationSource
{
    private readonly VaultOptions _options;
    private readonly ILoggerFactory _loggerFactory;

    public VaultConfigurationSource(VaultOptions options, ILoggerFactory loggerFactory)
    {
        _options = options;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Only sources added before this one are scanned, so $nhv: values from later sources are not
    /// resolved.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Build the list of previous sources (all sources added before this one)
        var previousSources = new List<IConfigurationSource>();
        foreach (var source in builder.Sources)
        {
            // Compared by reference, so the same source instance added twice stops at its first
            // occurrence.
            if (ReferenceEquals(source, this))
            {
                break;
            }
            previousSources.Add(source);
        }

        var logger = _loggerFactory.CreateLogger<VaultSecretResolver>();
        // The client is built, and the HTTPS rule enforced, on every Build call.
        var vaultClient = VaultClientFactory.Create(_options, logger);
        var secretResolver = new VaultSecretResolver(
            vaultClient,
            Microsoft.Extensions.Options.Options.Create(_options),
            logger);

        return new VaultConfigurationProvider(
            secretResolver,
            previousSources,
            _loggerFactory.CreateLogger<VaultConfigurationProvider>());
    }
}
