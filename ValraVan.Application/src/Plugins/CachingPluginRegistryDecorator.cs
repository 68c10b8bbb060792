using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins;

/// <summary>
/// Decorator for IPluginRegistry that adds caching to plugin responses.
/// </summary>
public class CachingPluginRegistryDecorator : IPluginRegistry
{
    private readonly IPluginRegistry _inner;
    private readonly IPluginCacheService _cacheService;
    private readonly ILogger<CachingPluginRegistryDecorator> _logger;

    public CachingPluginRegistryDecorator(
        IPluginRegistry inner,
        IPluginCacheService cacheService,
        ILogger<CachingPluginRegistryDecorator> logger)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IReadOnlyList<PluginMetadata> GetPlugins() => _inner.GetPlugins();

    public Task<IReadOnlyList<PluginMetadata>> GetPluginsAsync(CancellationToken cancellationToken = default) =>
        _inner.GetPluginsAsync(cancellationToken);

    public IPlugin? GetPlugin(string name) => _inner.GetPlugin(name);

    public bool HasPlugin(string name) => _inner.HasPlugin(name);

    public void Register(IPlugin plugin) => _inner.Register(plugin);

    public void Unregister(string name) => _inner.Unregister(name);

    /// <summary>
    /// Executes the plugin through the inner registry and, when the request
    /// asks for it, stores the returned items in the cache under the
    /// request's <see cref="PluginContext"/> and session, returning a cached
    /// result that carries the cache key.
    /// </summary>
    public async Task<PluginResult> ExecuteAsync(
        string pluginName,
        PluginRequest request,
        CancellationToken cancellationToken = default)
    {
        // Execute the actual plugin
        var result = await _inner.ExecuteAsync(pluginName, request, cancellationToken).ConfigureAwait(false);

        // Cache data-returning plugin operations, in their scope
        if (request.CacheResult && result.Success && result.Items is not null)
        {
            // A caller-supplied CacheKey is used verbatim. Two requests sharing it overwrite each
            // other regardless of plugin or parameters.
            var cacheKey = request.CacheKey ?? GenerateCacheKey(pluginName, request);
            // If StoreAsync throws, the plugin's successful result is lost to the caller, because
            // the exception propagates out of this method.
            await _cacheService.StoreAsync(
                cacheKey, result.Items, request.Context, request.SessionId, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Plugin {Plugin} cached {Count} items with key {CacheKey}",
                pluginName,
                result.Items.Count,
                cacheKey);

            // Set CacheKey on the result
            return PluginResult.Cached(
                cacheKey,
                result.Items.Count,
                pluginName,
                request.Operation,
                result.Duration);
        }

        return result;
    }

    private static string GenerateCacheKey(string pluginName, PluginRequest request)
    {
        // Deterministic key from a hash of the request parameters
        var payloadJson = request.Parameters?.RootElement.ToString() ?? string.Empty;
        // SHA-256 is 32 bytes, or 64 hex characters. Keeping the first 16 keeps 64 bits, so
        // collisions are unlikely but possible.
        var payloadHash = System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payloadJson))
        ).Substring(0, 16); // First 16 hex characters
        
        // Format: {tenantId}/{pluginName}/{operation}/{payloadHash}
        return $"{request.Context.TenantId}/{pluginName}/{request.Operation}/{payloadHash}";
    }
}
