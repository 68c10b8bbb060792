using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Configuration provider that lazily resolves $nhv: references from other configuration sources
/// using the Vault backend when values are accessed via IConfiguration.
/// </summary>
public class VaultConfigurationProvider : ConfigurationProvider, IDisposable
{
    /// <summary>
    /// The prefix is matched case-insensitively both here and in TryGet.
    /// </summary>
    private const string VaultPrefix = "$nhv:";
    private readonly ISecretResolver _secretResolver;
    private readonly IReadOnlyList<IConfigurationSource>? _previousSources;
    private readonly ILogger<VaultConfigurationProvider> _logger;
    private bool _disposed;

    /// <summary>
    /// Creates a new configuration provider that resolves Vault references lazily from the provided resolver.
    /// </summary>
    /// <param name="secretResolver">The secret resolver to use for fetching Vault values.</param>
    /// <param name="logger">Logger instance.</param>
    public VaultConfigurationProvider(ISecretResolver secretResolver, ILogger<VaultConfigurationProvider> logger)
        : this(secretResolver, null, logger)
    {
    }

    /// <summary>
    /// Creates a new configuration provider that resolves Vault references lazily.
    /// </summary>
    /// <param name="secretResolver">The secret resolver to use for fetching Vault values.</param>
    /// <param name="previousSources">The configuration sources that were added before Vault (to read $nhv: references from).</param>
    /// <param name="logger">Logger instance.</param>
    public VaultConfigurationProvider(ISecretResolver secretResolver, IReadOnlyList<IConfigurationSource>? previousSources, ILogger<VaultConfigurationProvider> logger)
    {
        _secretResolver = secretResolver;
        _previousSources = previousSources;
        _logger = logger;
    }

    /// <summary>
    /// Loads all configuration keys from previous sources that contain $nhv: prefixed values.
    /// This method is called by the ConfigurationBuilder when the provider is added.
    /// </summary>
    public override void Load()
    {
        // With no earlier sources there is nothing to scan, so the provider stays empty and every
        // lookup falls through to other providers.
        if (_previousSources is null || _previousSources.Count == 0)
        {
            _logger.LogWarning("VaultConfigurationProvider: no previous configuration sources found. $nhv: references will not be resolved. Ensure AddVault() is called after other config sources.");
            return;
        }

        // Build a temporary configuration from previous sources to read $nhv: values
        var tempBuilder = new ConfigurationBuilder();
        foreach (var source in _previousSources)
        {
            tempBuilder.Add(source);
        }

        // Building a second configuration loads the earlier sources again, independent of the main
        // configuration.
        var tempConfig = tempBuilder.Build();
        foreach (var kvp in tempConfig.AsEnumerable())
        {
            if (kvp.Value != null && kvp.Value.StartsWith(VaultPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only keys whose value is a $nhv: reference are claimed, so every other key stays
                // served by its own provider.
                Data[kvp.Key] = kvp.Value; // Store raw $nhv: value, resolve in TryGet
            }
        }

        _logger.LogDebug("VaultConfigurationProvider found {Count} $nhv: references for lazy resolution", Data.Count);
    }

    public override bool TryGet(string key, out string value)
    {
        // Keys this provider never loaded return false, letting earlier providers answer.
        if (!base.TryGet(key, out value!) || value == null)
        {
            return false;
        }

        if (!value.StartsWith(VaultPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // A non-reference value is returned as stored.
            return true;
        }

        // For "$nhv:app/db/password", vaultPath is "app/db/password".
        var vaultPath = value.Substring(VaultPrefix.Length);
        try
        {
            // TryGet is synchronous IConfiguration contract - cannot await.
            // Run on thread pool to avoid deadlock in ASP.NET SynchronizationContext.
            // Task.Run() does NOT have SynchronizationContext, so ConfigureAwait(false)
            // inside ResolveAsync() is unnecessary here but harmless.
            var resolvedValue = Task.Run(() => _secretResolver.ResolveAsync(vaultPath)).GetAwaiter().GetResult();
            _logger.LogDebug("Resolved Vault reference: {Key} -> $nhv:{VaultPath}", key, vaultPath);
            value = resolvedValue;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve Vault reference for key '{Key}': $nhv:{VaultPath}", key, vaultPath);
            // On failure the key is claimed with a null value, so the configuration does not fall
            // back to an earlier provider that would return the raw $nhv: string.
            value = null;
            return true;
        }
    }

    /// <summary>
    /// Invalidates the cached value for a specific Vault path.
    /// </summary>
    /// <param name="vaultPath">The Vault secret path to invalidate.</param>
    public void InvalidateKey(string vaultPath)
    {
        _secretResolver.InvalidateKey(vaultPath);
        // OnReload fires the change token so that consumers re-read values and hit Vault again.
        OnReload();
    }

    /// <summary>
    /// Invalidates all cached values.
    /// </summary>
    public void InvalidateAll()
    {
        _secretResolver.InvalidateAll();
        OnReload();
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
