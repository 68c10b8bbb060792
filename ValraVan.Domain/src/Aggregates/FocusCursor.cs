using System.Linq;

namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Cursor aggregate — the real-time context of an agent's focus
/// Cursor is not static data but an act of focusing
/// </summary>
public record FocusCursor
{
    // --- Identity ---
    public string AgentId { get; init; } = string.Empty;
    public ModelTier ModelTier { get; init; } = ModelTier.Sonnet;
    /// <summary>
    /// Without an initializer this is null until set, even though the type is non-nullable.
    /// </summary>
    public string Expertise { get; init; }

    // --- Task ---
    public List<string> ClaimedTasks { get; init; } = [];

    // --- Context ---
    public float[]? Position { get; init; }
    /// <summary>
    /// A `with` copy shares this list and BoundaryMarkers with the original, so adding to one also
    /// changes the other. Record equality compares the list references, not their contents.
    /// </summary>
    public List<CursorFinding> Findings { get; init; } = [];
    public List<BoundaryMarker> BoundaryMarkers { get; init; } = [];

    // --- Lifecycle ---
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// This is set once at construction. A `with` expression copies the old value, so a new
    /// heartbeat must be assigned explicitly.
    /// </summary>
    public DateTime LastHeartbeat { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// With no initializer, this starts at the enum's zero-valued member.
    /// </summary>
    public CursorStatus Status { get; init; }

    // --- Driver (OpenClaude-inspired execution layer) ---
    /// <summary>Driver identity: "agent" | "manual" | future: "cli" | "http"</summary>
    public string DriverType { get; init; } = "manual";

    /// <summary>Optional provider override (e.g. "cerebral", "special", "cloud")</summary>
    public string? ProviderId { get; init; }

    /// <summary>System prompt template for the agentic loop</summary>
    public string? Instruction { get; init; }

    /// <summary>Maximum agentic loop turns before forcing completion</summary>
    public int MaxToolCalls { get; init; } = 50;

    /// <summary>Timeout in ms for the entire cursor execution</summary>
    public int TimeoutMs { get; init; } = 300_000;

    /// <summary>Per-cursor tool list (filtered from parent agent — OpenClaude AGENT_DISALLOWED parallel)</summary>
    public List<string> ToolAllowlist { get; init; }

    /// <summary>How this cursor was triggered: "rest" | "tool" | "manual"</summary>
    public string TriggeredBy { get; init; }

    /// <summary>Unique run identifier for tracing</summary>
    public string? RunId { get; init; }

    /// <summary>Number of tools called — safety ceiling per agent type</summary>
    public int ToolCallCount { get; init; }

    /// <summary>Token usage — prevents runaway cost</summary>
    public int TokensUsed { get; init; }

    /// <summary>Terminal synthesis from the Focus journey (replaces OpenClaude's forward-then-synthesize)</summary>
    public string? Synthesis { get; init; }

    /// <summary>Error message when dispatch fails — used for failure-aware reconvergence</summary>
    public string? Error { get; init; }

    /// <summary>Total number of dispatch attempts on this cursor</summary>
    public int DispatchCount { get; init; }
}

/// <summary>Found value — OpenClaude select-semantics for findings</summary>
public record CursorFinding
{
    public string Id { get; init; } = "";
    public string Content { get; init; } = string.Empty;
    public int VoteScore { get; init; }
    public FindingStatus Status { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// VoteScore starts at 0 and Status at the enum's zero value. Both timestamps take the time
    /// this call runs.
    /// </summary>
    public static CursorFinding CreateNew(string content) => new()
    {
        Id = Guid.NewGuid().ToString(),
        Content = content
    };
}

/// <summary>Same-layer access semantics — parallel to OpenClaude's isolation architecture</summary>
public record FocusMemory
{
    public string Id { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string Category { get; init; }
    public string ProducedBy { get; init; } = "user";
    /// <summary>
    /// Unlike the other records, this has no initializer, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// This is null unless set, so check it before reading entries.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; }
}

/// <summary>Boundary zone marker</summary>
public record BoundaryMarker
{
    public string Area { get; init; } = string.Empty;
    public BoundaryStatus Status { get; init; } = BoundaryStatus.Unexplored;
    public DateTime MarkedAt { get; init; } = DateTime.UtcNow;
}
