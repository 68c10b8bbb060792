/*
 * In-memory fakes for the SQL explorer plugin tests. MemoryKnowledgeStore keeps findings in a
 * dictionary by id and recalls them by a case-insensitive substring match, with "*" returning
 * everything. NoCredentials acts as a credential resolver that stores nothing.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;

namespace ValraVan.Tests.Plugins.SqlExplorer;

/// <summary>Keeps findings in memory; recall matches the query in name, purpose or sql ("*" = all).</summary>
internal sealed class MemoryKnowledgeStore : IPluginKnowledgeStore
{
    /// <summary>
    /// Findings are keyed by id, so remembering a finding with an existing id replaces the old one.
    /// </summary>
    private readonly Dictionary<string, PluginFinding> _findings = new();

    public Task<string> RememberAsync(PluginFinding finding, CancellationToken ct = default)
    {
        // A missing id is assigned on the caller's own finding object, as 32 hex digits with no
        // dashes.
        finding.Id ??= Guid.NewGuid().ToString("N");
        _findings[finding.Id] = finding;
        return Task.FromResult(finding.Id);
    }

    /// <summary>
    /// The query is matched against name, purpose and sql joined with spaces, so it can span
    /// adjacent fields. The limit is applied after filtering, in dictionary order, and category is
    /// ignored.
    /// </summary>
    public Task<IReadOnlyList<PluginFinding>> RecallAsync(string query, int limit = 10, string? category = null, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PluginFinding>>(_findings.Values
            .Where(f => query == "*" || $"{f.Name} {f.Purpose} {f.Sql}".Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(limit).ToList());

    /// <summary>
    /// An unknown id yields null.
    /// </summary>
    public Task<PluginFinding?> GetAsync(string id, CancellationToken ct = default)
        => Task.FromResult(_findings.GetValueOrDefault(id));

    public Task ForgetAsync(string id, CancellationToken ct = default)
    {
        // Removing an unknown id does nothing.
        _findings.Remove(id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Relationships are accepted and discarded.
    /// </summary>
    public Task RelateAsync(string sourceId, string targetId, string relationship, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>A credential store with nothing stored.</summary>
internal sealed class NoCredentials : IUserCredentialResolver
{
    /// <summary>
    /// Each read returns a fresh empty instance, and each write is discarded.
    /// </summary>
    public Task<T> GetAsync<T>(ScopeContext context, string pluginName, CancellationToken cancellationToken = default) where T : class, new()
        => Task.FromResult(new T());
    public Task SetAsync<T>(ScopeContext context, string pluginName, T credentials, CancellationToken cancellationToken = default) where T : class
        => Task.CompletedTask;
    public Task DeleteAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Nothing ever exists, and the configured plugin list is always empty.
    /// </summary>
    public Task<bool> ExistsAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(ScopeContext context, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>([]);
    public void InvalidateCache(ScopeContext context, string pluginName) { }
    public void InvalidateUserCache(ScopeContext context) { }
}
