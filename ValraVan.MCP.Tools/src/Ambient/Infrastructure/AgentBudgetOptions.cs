namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

/// <summary>
/// Configuration options for agent budget system.
/// Prevents runaway agent validation sessions.
/// </summary>
public class AgentBudgetOptions
{
    /// <summary>
    /// Configuration section these options are bound from.
    /// </summary>
    public const string SectionName = "AgentBudget";

    /// <summary>
    /// Warning threshold for tool call usage (0.0-1.0).
    /// When usage exceeds this, agent is warned to wrap up.
    /// </summary>
    public double ToolCallWarningThreshold { get; set; } = 0.8;

    /// <summary>
    /// Warning threshold for timeout usage (0.0-1.0).
    /// When usage exceeds this, agent is warned to wrap up.
    /// </summary>
    public double TimeoutWarningThreshold { get; set; } = 0.9;

    /// <summary>
    /// Whether to enforce bridge timeout.
    /// If true, agent is blocked when bridge timeout exceeded.
    /// </summary>
    public bool EnforceBridgeTimeout { get; set; } = true;

    /// <summary>
    /// Number of recent tool calls to track for loop detection.
    /// </summary>
    public int LoopDetectionWindowSize { get; set; } = 10;

    /// <summary>
    /// Number of exact repeats before counting as a loop.
    /// e.g., 3 = same tool+params called 3 times in window = loop detected.
    /// </summary>
    public int ExactRepeatThreshold { get; set; } = 3;

    /// <summary>
    /// Number of ping-pong cycles before counting as a loop.
    /// e.g., 3 = A-B-A-B-A-B pattern = loop detected.
    /// </summary>
    public int PingPongCycleThreshold { get; set; } = 3;

    /// <summary>
    /// Minimum calls before exhaustion detection kicks in.
    /// Prevents false positives on quick successful operations.
    /// </summary>
    public int ExhaustionSpinCount { get; set; } = 5;

    /// <summary>
    /// Window size for exhaustion detection.
    /// If X successful calls happen within this window, it's considered exhaustion.
    /// </summary>
    public int ExhaustionSpinWindow { get; set; } = 8;

    /// <summary>
    /// Batch size for periodic token audit recording.
    /// </summary>
    public int TokenAuditBatchSize { get; set; } = 1000;
}
