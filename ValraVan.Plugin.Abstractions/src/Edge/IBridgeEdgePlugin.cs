namespace ValraVan.Plugin.Abstractions.Edge;

/// <summary>
/// Thin plugin contract for bridge/proxy edges (SQL, LDAP, Redis, SSH, RDP, IMAP, AI).
/// Server side. Executes an operation against an external system using a connection ref.
/// </summary>
public interface IBridgeEdgePlugin
{
    string PluginName { get; }
    IReadOnlyCollection<string> SupportedOperations { get; }
    /// <summary>
    /// The operation should be one of SupportedOperations; parameters arrive as a JSON string.
    /// </summary>
    Task<BridgeEdgeResult> ExecuteAsync(string operation, string paramsJson, string connectionRef, CancellationToken ct);
}
