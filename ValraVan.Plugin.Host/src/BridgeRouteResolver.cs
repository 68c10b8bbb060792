using System.Text.Json;

namespace ValraVan.Plugin.Host;

/// <summary>
/// Reads where a sql-explorer connection runs from the user's stored credentials
/// (<c>{"connections":{"&lt;name&gt;":{connectionString, provider, reachability, bridgeId, allowLoopback}}}</c>)
/// and, for add/rebind, from the operation parameters (<c>connection</c>, <c>reachability</c>, <c>bridge</c>).
/// </summary>
internal static class BridgeRouteResolver
{
    /// <summary>The route of one connection. <see cref="EdgeRef"/> is the connection name the bridge tracks.</summary>
    internal sealed record Route(
        bool IsEdge,
        string? EdgeRef,
        string? BridgeId,
        string? ConnectionString,
        string? Provider,
        bool AllowLoopback);

    /// <summary>An ordinary server connection: runs on Core.</summary>
    internal static readonly Route Server = new(false, null, null, null, null, false);

    /// <summary>Route of <paramref name="connection"/>; <see cref="Server"/> when it is unknown or not edge.</summary>
    internal static Route Resolve(JsonElement credentials, string? connection)
    {
        if (string.IsNullOrEmpty(connection) || credentials.ValueKind != JsonValueKind.Object ||
            !TryGetProperty(credentials, "connections", out var connections) ||
            connections.ValueKind != JsonValueKind.Object)
        {
            return Server;
        }

        // Exact name first, then the first name equal ignoring case (as the plugin resolves it).
        string? key = null;
        JsonElement entry = default;
        foreach (var p in connections.EnumerateObject())
        {
            if (p.Name == connection) { key = p.Name; entry = p.Value; break; }
            if (key is null && string.Equals(p.Name, connection, StringComparison.OrdinalIgnoreCase))
            {
                key = p.Name;
                entry = p.Value;
            }
        }

        if (key is null || entry.ValueKind != JsonValueKind.Object ||
            !string.Equals(GetString(entry, "reachability"), "edge", StringComparison.OrdinalIgnoreCase))
        {
            return Server;
        }

        var bridgeId = GetString(entry, "bridgeId");
        return new Route(
            true,
            key,
            string.IsNullOrWhiteSpace(bridgeId) ? null : bridgeId,
            GetString(entry, "connectionString"),
            GetString(entry, "provider"),
            TryGetProperty(entry, "allowLoopback", out var lb) && lb.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// The connection name of an add_connection that creates an edge connection (reachability "edge"
    /// or a bridge target); null for a server connection.
    /// </summary>
    internal static string? ResolveEdgeRefFromParams(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Object } pe) return null;
        var connection = GetString(pe, "connection");
        if (string.IsNullOrEmpty(connection)) return null;

        var isEdge = ResolveBridgeIdFromParams(pe) is not null ||
                     string.Equals(GetString(pe, "reachability"), "edge", StringComparison.OrdinalIgnoreCase);
        return isEdge ? connection : null;
    }

    /// <summary>The <c>bridge</c> parameter; null when absent, not a string, blank or "server".</summary>
    internal static string? ResolveBridgeIdFromParams(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Object } pe) return null;
        var value = GetString(pe, "bridge");
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "server", StringComparison.OrdinalIgnoreCase)
            ? null
            : value;
    }

    private static string? GetString(JsonElement obj, string name) =>
        TryGetProperty(obj, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.TryGetProperty(name, out value)) return true;
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        return false;
    }
}
