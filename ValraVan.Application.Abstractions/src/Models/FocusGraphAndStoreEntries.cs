/*
 * Plain data models with defaults for a focus graph (centre, nodes, edges, tuning settings,
 * timestamps), focus audit and heartbeat records, inference run events and summaries, and stored
 * focus memory entries. The only behaviour is FocusGraph.ToInfo, which projects a graph into a
 * smaller FocusGraphInfo snapshot. Graph and inference classes use settable properties, while the
 * audit, heartbeat and memory classes use init-only ones, so those cannot be changed after
 * construction.
 */
namespace ValraVan.Application.Abstractions.Models;

public class FocusGraph
{
    public string FocusKey { get; set; } = "";
    public string? CenterId { get; set; }
    public float[]? CenterVector { get; set; }
    public string? CenterText { get; set; }
    public List<FocusGraphNode> Nodes { get; set; } = new();
    public List<FocusGraphEdge> Edges { get; set; } = new();
    public FocusGraphConfig Config { get; set; } = new();
    /// <summary>
    /// Both timestamps are set independently in UTC at construction, so they may differ by a few
    /// ticks; nothing here updates them later.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;
    public int RecenterCount { get; set; }
    /// <summary>
    /// The default of 1800 seconds is 30 minutes.
    /// </summary>
    public int TtlSeconds { get; set; } = 1800;

    /// <summary>
    /// Node and edge counts are read at call time; CenterId, CenterVector, Config and TtlSeconds
    /// are not carried into the snapshot.
    /// </summary>
    public FocusGraphInfo ToInfo() => new(
        FocusKey,
        CenterText,
        Nodes.Count,
        Edges.Count,
        CreatedAt,
        LastAccessedAt,
        RecenterCount);
}

public class FocusGraphNode
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Source, Relationship and Strength are free strings with defaults rather than enums, so any
    /// value is accepted.
    /// </summary>
    public string Source { get; set; } = "experience";
    public double Distance { get; set; }
    public int Depth { get; set; }
    public string? Category { get; set; }
    public string? Title { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
}

public class FocusGraphEdge
{
    public string SourceId { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string Relationship { get; set; } = "related";
    public string Strength { get; set; } = "soft";
    public double? Score { get; set; }
}

public class FocusGraphConfig
{
    public int Include { get; set; } = 50;
    public int Limit { get; set; } = 10;
    public int Depth { get; set; } = 2;
    public double MinScore { get; set; } = 0.3;
    public bool AutoRecenter { get; set; } = true;
    public double RecenterThreshold { get; set; } = 0.4;
}

public class FocusAuditEntry
{
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public string AgentId { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public string? Details { get; init; }
}

public class FocusHeartbeatData
{
    public string AgentId { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// The default of 30000 ms is 30 seconds.
    /// </summary>
    public int IntervalMs { get; init; } = 30000;
}

/// <summary>
/// A single event recorded during an inference run.
/// </summary>
public class InferenceEventEntry
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string AgentId { get; set; } = "";
    public string EventType { get; set; } = "";
    public string? ToolName { get; set; }
    public string? ToolCallId { get; set; }
    public string? Text { get; set; }
    public string? Status { get; set; }
    public int? DurationMs { get; set; }
    public string? OtelTraceId { get; set; }
    public string? OtelSpanId { get; set; }
}

/// <summary>
/// Summary of an inference run.
/// </summary>
public class InferenceRunSummary
{
    public string RunId { get; set; } = "";
    public string AgentId { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// A new summary starts as "Active" with CompletedAt null until a caller sets both.
    /// </summary>
    public string Status { get; set; } = "Active";
    public string? Instruction { get; set; }
    public string? Synthesis { get; set; }
    public string? Error { get; set; }
    public int ToolCallCount { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    /// <summary>
    /// TokensUsed is stored on its own; nothing here keeps it equal to InputTokens plus
    /// OutputTokens.
    /// </summary>
    public int TokensUsed { get; set; }
}

public class FocusMemoryEntry
{
    /// <summary>
    /// Each entry gets a fresh GUID in "N" format (32 hex digits, no hyphens) unless an initializer
    /// supplies an Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Content { get; init; } = "";
    public string ProducedBy { get; init; } = "user";
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string? Category { get; init; }
    public Dictionary<string, string>? Metadata { get; init; }
}
