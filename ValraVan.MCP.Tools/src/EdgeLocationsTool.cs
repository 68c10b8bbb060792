/*
 * Immutable records describing an edge location, its online state, and the operations its plugins
 * offer.
 */
using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>Domain-neutral edge-location descriptor.</summary>
public sealed record EdgeLocationDto(
    string Type,
    string BridgeId,
    string DisplayName,
    bool Online,
    IReadOnlyList<EdgePluginDto> Plugins);

/// <summary>
/// One plugin by name, with the operation names it lists.
/// </summary>
public sealed record EdgePluginDto(string Name, IReadOnlyList<string> Operations);
