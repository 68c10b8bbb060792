#nullable enable
namespace ValraVan.Application.Abstractions;

/// <summary>
/// A bridge's granted leaf-tool subset. Derived from the user's per-(user, connection,
/// plugin, op) grants by <see cref="IBridgeAssignmentResolver"/>, materialised as a state-file
/// header alongside the plugins. Keeps tool names and their plugin / operation /
/// connection routing in one record.
/// </summary>
public sealed record BridgeAssignment(
    long Epoch,
    IReadOnlyList<string> Connections,
    IReadOnlyList<BridgeAssignmentPlugin> Plugins)
{
    /// <summary>
    /// Keeps the caller's epoch but grants nothing. Both lists are empty arrays rather than null,
    /// so readers can iterate them without null checks.
    /// </summary>
    public static BridgeAssignment Empty(long epoch) =>
        new(epoch, Array.Empty<string>(), Array.Empty<BridgeAssignmentPlugin>());
}

/// <summary>
/// Per-plugin slice of an assignment. The plugin name routes the bridge's
/// <c>plugin_actions</c> dispatch; the operations are the leaf names the bridge
/// must accept (everything else is rejected with a typed error).
/// </summary>
public sealed record BridgeAssignmentPlugin(
    string Plugin,
    IReadOnlyList<string> Operations);
