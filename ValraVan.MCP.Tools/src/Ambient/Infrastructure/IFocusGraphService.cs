using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

public interface IFocusGraphService
{
    /// <summary>
    /// Gets the current cached graph for a focus.
    /// </summary>
    Task<Result<FocusGraph?>> GetGraphAsync(string focusKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a new graph from a query, searching all sources and computing relationships.
    /// </summary>
    Task<Result<FocusGraph>> BuildGraphAsync(
        string focusKey,
        string query,
        float[] queryVector,
        FocusGraphConfig? config = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a graph to cache.
    /// </summary>
    Task<Result> SaveGraphAsync(FocusGraph graph, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines if a graph should be re-centered based on semantic drift.
    /// Returns true if the query has drifted significantly from the focus.
    /// </summary>
    bool ShouldRecenterGraph(FocusGraph graph, float[] newQueryVector);

    /// <summary>
    /// Gets the prioritized nodes from a graph (all loaded nodes, sorted by RelativePriority).
    /// </summary>
    List<FocusGraphNode> GetGraphNodes(FocusGraph graph, int? limit = null);
}
