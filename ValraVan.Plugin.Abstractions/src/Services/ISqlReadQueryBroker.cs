namespace ValraVan.Plugin.Abstractions.Services;

/// <summary>
/// Shared read-only query broker for external read adapters.
/// </summary>
public interface ISqlReadQueryBroker
{
    /// <summary>
    /// Returns at most maxRows rows, with each value as a string keyed by column name.
    /// </summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, string>>> QueryAsync(
        string connectionKey,
        string sql,
        object paramsObj,
        int maxRows,
        ScopeContext scope,
        CancellationToken ct = default);
}
