namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;


/// <summary>
/// Describes the specific pattern of looping behavior detected.
/// </summary>
public enum LoopPattern
{
    /// <summary>
    /// Pattern kinds are distinguished by order and outcome of recent operations, not by count
    /// alone.
    /// </summary>
    ExactRepeat,        // Same operation repeated
    PingPong,           // A→B→A→B pattern
    ExhaustionSpin      // Multiple operations returning empty
}
