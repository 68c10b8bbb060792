namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Stored (JSON) form of a focus cursor: the domain <c>FocusCursor</c> with its enums as names.
/// </summary>
public sealed class FocusCursorData
{
    public string AgentId { get; set; } = "";
    public string ModelTier { get; set; } = "Sonnet";
    public string Expertise { get; set; } = null!;
    public List<string>? ClaimedTasks { get; set; }
    public float[]? Position { get; set; }
    public List<CursorFindingData>? Findings { get; set; }
    public List<BoundaryMarkerData>? BoundaryMarkers { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastHeartbeat { get; set; } = DateTime.UtcNow;
    public string Status { get; set; } = "Active";
    /// <summary>"agent" | "manual" (default).</summary>
    public string DriverType { get; set; } = "manual";
    /// <summary>Driver configuration and progress; null when no driver runs the cursor.</summary>
    public CursorDriverConfig? Driver { get; set; }
}

/// <summary>A finding on a cursor.</summary>
public sealed class CursorFindingData
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public int VoteScore { get; set; }
    public string Status { get; set; } = "Open";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>An explored area marked on a cursor.</summary>
public sealed class BoundaryMarkerData
{
    public string Area { get; set; } = "";
    public string Status { get; set; } = "Unexplored";
    public DateTime MarkedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Driver configuration and execution state for one cursor.</summary>
public sealed class CursorDriverConfig
{
    public string ProviderId { get; set; } = "";
    public string Instruction { get; set; } = "";
    public int MaxToolCalls { get; set; } = 50;
    public int TimeoutMs { get; set; } = 300_000;
    public List<string>? ToolAllowlist { get; set; }
    public string? TriggeredBy { get; set; }
    public string? RunId { get; set; }
    public int ToolCallCount { get; set; }
    public int TokensUsed { get; set; }
    public string? Synthesis { get; set; }
    public string? Error { get; set; }
}

/// <summary>Stored form of a focus task.</summary>
public sealed class FocusTaskData
{
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Expertise { get; set; }
    public string Status { get; set; } = "Pending";
    public string? ClaimedBy { get; set; }
    public DateTime? ClaimedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int? Phase { get; set; }
    public List<string>? DependsOn { get; set; }
}
