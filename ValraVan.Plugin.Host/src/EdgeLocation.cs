namespace ValraVan.Plugin.Host;

/// <summary>Where a plugin's code runs. Server = the server host. Edge = an edge bridge
/// (BridgeId: null = every bridge, non-null = a single bridge).</summary>
public readonly record struct EdgeLocation(bool IsServer, string? BridgeId)
{
    /// <summary>
    /// default(EdgeLocation) means every edge bridge, not Server.
    /// </summary>
    public static readonly EdgeLocation Server = new(true, null);
    /// <summary>
    /// Value equality compares BridgeId ordinally, so IDs are case-sensitive.
    /// </summary>
    public static EdgeLocation Edge(string bridgeId) => new(false, bridgeId);
    public bool IsEdge => !IsServer;
}
