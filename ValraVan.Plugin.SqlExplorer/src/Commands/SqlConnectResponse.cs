namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Result of a SQL connection check: the connection mode, the provider and the query limits in effect.
/// </summary>
public sealed record SqlConnectResponse
{
    public required string Connection { init; get; }
    public required string Provider { init; get; }
    /// <summary>
    /// Left at 0 when not set, unlike the required Connection and Provider.
    /// </summary>
    public int QueryTimeout { init; get; }
    public int MaxRows { init; get; }
}
