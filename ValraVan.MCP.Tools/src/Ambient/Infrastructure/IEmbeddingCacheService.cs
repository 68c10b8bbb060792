using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

public interface IEmbeddingCacheService
{
    /// <summary>
    /// Gets an embedding from cache, or computes and caches it if not present.
    /// </summary>
    Task<Result<float[]>> GetOrComputeEmbeddingAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Explicitly invalidates the cache entry for the specified text.
    /// </summary>
    Task InvalidateAsync(string text, CancellationToken cancellationToken = default);
}
