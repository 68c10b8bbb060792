namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Per-operation health: counters from the failure tracker + an example payload
/// so admin UI / LLM autonomous agents can invoke the op without reading docs.
///
/// Wire-shape pinned by tests; subtle field renames break admin UI binding.
/// </summary>
/// <param name="Name">Operation name as declared on the plugin's interface.</param>
/// <param name="Status">Current operation-level health, derived from failure tracker.</param>
/// <param name="SuccessCount">Successful invocations since the failure tracker last reset (process lifetime by default).</param>
/// <param name="FailCount">Failed invocations in the same window.</param>
/// <param name="LastSuccessAt">UTC timestamp of the most recent success, or null if none recorded.</param>
/// <param name="LastFailureAt">UTC timestamp of the most recent failure, or null if none recorded.</param>
/// <param name="LastError">Last error message captured by the tracker, or null when the operation has never failed.</param>
/// <param name="Example">Example JSON request body — admin UI / LLM agents use it to invoke the op without reading docs.</param>
/// <param name="McpToolName">MCP tool name this op is exposed under, or null when no MCP tool is provided.</param>
public sealed record OperationHealth(
    string Name,
    OperationStatus Status,
    int SuccessCount,
    int FailCount,
    System.DateTime? LastSuccessAt,
    System.DateTime? LastFailureAt,
    string? LastError,
    string? Example,
    string? McpToolName);
