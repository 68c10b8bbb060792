using System.Text.Json;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// One call into a plugin: the operation, its JSON parameters and the caller's scope. The host
/// fills <see cref="ResolvedCredentials"/> and <see cref="ResolvedConfig"/> when the caller
/// leaves them null.
/// </summary>
public record PluginRequest
{
    public PluginOperation Operation { get; init; }

    /// <summary>Free-form operation name (e.g. "db:query"), matched against manifest categories.</summary>
    public string? OperationString { get; init; }

    /// <summary>Operation parameters; an empty object when none are given.</summary>
    public JsonDocument Parameters { get; init; } = JsonDocument.Parse("{}");

    /// <summary>Who is calling, in which tenant, and over which channel.</summary>
    public ScopeContext Context { get; init; } = new();

    public string? CorrelationId { get; init; }

    /// <summary>Just-in-time consent token carried for the consent engine.</summary>
    public string? ConsentToken { get; init; }

    /// <summary>Session the cached result belongs to.</summary>
    public string? SessionId { get; init; }

    /// <summary>When true, returned items are stored in the result cache and a cached result comes back.</summary>
    public bool CacheResult { get; init; }

    /// <summary>Cache key to store under; generated from the request when null.</summary>
    public string? CacheKey { get; init; }

    /// <summary>Per-request execution timeout; the sandbox default applies when null.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Caller's credentials for this plugin, resolved by the host.</summary>
    public JsonDocument? ResolvedCredentials { get; init; }

    /// <summary>Plugin configuration for this caller, resolved by the host.</summary>
    public JsonDocument? ResolvedConfig { get; init; }
}
