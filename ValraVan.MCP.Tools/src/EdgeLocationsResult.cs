using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Result holding the Edge locations.
/// </summary>
/// <param name="Locations">
/// Edge locations (<see cref="EdgeLocationDto"/>).
/// </param>
public sealed record EdgeLocationsResult(
    IReadOnlyList<EdgeLocationDto> Locations);
