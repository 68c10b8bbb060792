using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins;

public class PluginCacheEntry
{
    public string Key { get; init; } = string.Empty;
    public string PluginName { get; init; } = string.Empty;
    public PluginOperation Operation { get; init; }
    public int ItemCount { get; init; }
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// Null means the entry has no expiry.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
    /// <summary>
    /// The scope the cached items were derived under.
    /// </summary>
    public Scope Scope { get; init; }
    /// <summary>
    /// Identifies the instance of <see cref="Scope"/> this entry's results
    /// belong to.
    /// </summary>
    public string ScopeId { get; init; } = string.Empty;
}
