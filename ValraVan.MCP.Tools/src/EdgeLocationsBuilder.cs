using ValraVan.Application.Abstractions;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Builds the <c>edge_locations</c> result: the edge locations you've enrolled bridges for, each with its
/// availability (online/offline) and — for online ones — the edge plugins delivered to it. Mirrors the
/// <c>/servers</c> UI's "Edge systems" grouping so an agent can answer "where can I run X, and is the
/// tool available right now?" without the edge locations being real <c>SoldaLiaServer</c> instances.
///
/// An enrolled bridge is a LOCATION: while online it serves its delivered edge plugins; while offline it's
/// listed unavailable with nothing to run there. Parallel to <see cref="ClusterMapBuilder"/> (built-in
/// fan-out topology) for the two independent execution-topology grouping axes (#271C).
/// </summary>
public static class EdgeLocationsBuilder
{
    /// <summary>
    /// <paramref name="enrolled"/> = the caller's signed bridge enrolments; <paramref name="onlineInstallIds"/> =
    /// the subset currently connected (BridgeSessionRegistry.OnlineInstallIds); <paramref name="edgePlugins"/> =
    /// the plugins delivered to online bridges (IBridgeAssignmentProvider's bridge→plugin mapping). The built-in
    /// "ValraVan server" location is always first and online.
    /// </summary>
    public static EdgeLocationsResult Build(
        IReadOnlyList<BridgeRegistryEntry> enrolled,
        ISet<string> onlineInstallIds,
        IReadOnlyList<BridgeAssignmentPlugin> edgePlugins)
    {
        // One list built once and handed to every online bridge, so each online location shows the
        // same delivered plugins; nothing here splits them per bridge.
        var delivered = edgePlugins.Select(p => new EdgePluginDto(p.Plugin, p.Operations)).ToList();
        // The built-in server entry always comes first, is always online, has a null id and lists
        // no edge plugins.
        var locations = new List<EdgeLocationDto>
        {
            new("server", null, "ValraVan server", true, Array.Empty<EdgePluginDto>()),
        };

        // Bridges follow enrolment order; with no enrolments only the server entry is returned.
        foreach (var b in enrolled)
        {
            // Online means the BridgeId matches under the set's own comparer.
            var online = onlineInstallIds.Contains(b.BridgeId);
            locations.Add(new EdgeLocationDto(
                "bridge", b.BridgeId, b.DisplayName ?? b.BridgeId, online,
                online ? delivered : new List<EdgePluginDto>()));
        }

        return new EdgeLocationsResult(locations);
    }
}
