using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.SDK;

/// <summary>
/// Cross-plugin knowledge: what a plugin learned, persisted where every plugin can retrieve it.
/// </summary>
/// <remarks>
/// A plugin's own store is its private memory. This is the shared one: depend on the interface
/// and the host supplies an implementation.
/// </remarks>
public interface IPluginKnowledgeStore
{
    /// <summary>Persist a finding and return its id.</summary>
    Task<string> RememberAsync(PluginFinding finding, CancellationToken ct = default);

    /// <summary>Most relevant findings for a query, capped at limit.</summary>
    Task<IReadOnlyList<PluginFinding>> RecallAsync(
        string query, int limit = 10, string? category = null, CancellationToken ct = default);

    /// <summary>The finding with the given id.</summary>
    Task<PluginFinding?> GetAsync(string id, CancellationToken ct = default);

    /// <summary>Remove the finding with the given id.</summary>
    Task ForgetAsync(string id, CancellationToken ct = default);

    /// <summary>Record a named relationship from one finding to another.</summary>
    Task RelateAsync(string sourceId, string targetId, string relationship, CancellationToken ct = default);
}
