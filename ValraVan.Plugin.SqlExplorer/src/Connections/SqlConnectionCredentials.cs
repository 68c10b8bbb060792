namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// The user's stored sql-explorer credentials: one entry per connection name.
/// </summary>
public sealed class SqlConnectionCredentials
{
    public Dictionary<string, SingleConnectionCredential> Connections { get; set; } = new();

    /// <summary>
    /// The stored key for <paramref name="connection"/>: the exact key if present, else the first
    /// key equal ignoring case; null when none matches.
    /// </summary>
    public string? ResolveKey(string connection)
    {
        if (Connections.ContainsKey(connection))
            return connection;
        return Connections.Keys.FirstOrDefault(k => string.Equals(k, connection, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// One stored connection: its connection string and provider, and for an edge connection the
/// bridge it is bound to and whether a loopback endpoint is allowed.
/// </summary>
public sealed class SingleConnectionCredential
{
    public string? ConnectionString { get; set; }
    public string? Provider { get; set; }

    /// <summary>"server" or "edge".</summary>
    public string? Reachability { get; set; }
    public string? BridgeId { get; set; }
    public bool AllowLoopback { get; set; }
}
