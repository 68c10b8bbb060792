namespace ValraVan.Application.Abstractions;

/// <summary>
/// A registered agent in the distributed agent registry.
/// An agent can be a user's primary agent, a bridged/worker agent, or an API fallback.
/// </summary>
public class AgentCard
{
    public string AgentId { get; set; } = "";         // e.g., "conceptmodel", "bridge:workstation42", "api:default"
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? FriendlyName { get; set; }           // e.g., "Claude on WORKSTATION42"
    public string WorkstationName { get; set; } = "";
    public string BridgeId { get; set; } = "";
    public string BridgeName { get; set; } = "";
    /// <summary>
    /// Kind is free text rather than an enum. It must match the "{kind}" or "{kind}:{role}" keys in
    /// AgentTierOptions.Mappings to get a tier weight.
    /// </summary>
    public string Kind { get; set; } = "api";           // api | sampling | bridge | claude-code | worker
    public AgentStatus Status { get; set; }
    public CapabilityRole Role { get; set; } = CapabilityRole.Writer; // Capability tier: Executor | Writer | Architect
    /// <summary>
    /// True by default, so a new card can be leased unless this is cleared. The nullable
    /// BorrowableOverride keeps a separate "not set" state.
    /// </summary>
    public bool Borrowable { get; set; } = true;                        // Can other users lease this agent?
    public AgentConnectionInfo? Connection { get; set; }
    public List<string> Skills { get; set; } = [];
    public int MaxConcurrency { get; set; } = 1;
    public List<AgentTaskRef> CurrentTasks { get; set; } = [];
    /// <summary>
    /// Both timestamps default to the UTC time of construction, so a freshly built card looks
    /// recently alive. Cards loaded from storage must overwrite them.
    /// </summary>
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;
    public DateTime LastHeartbeat { get; set; } = DateTime.UtcNow;
    public DateTime? LastActiveAt { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    /// <summary>
    /// Starts at 0, not at the 1.0 default of AgentTierMapping.Weight, so a card with no assigned
    /// weight costs nothing.
    /// </summary>
    public decimal TierWeight { get; set; }
    public bool? BorrowableOverride { get; set; }
    public AgentUsageQuota? UsageQuota { get; set; }
}

/// <summary>
/// Usage quota tracking for an agent — remaining calls and reset time.
/// </summary>
public class AgentUsageQuota
{
    public int? RemainingCalls { get; set; }
    public DateTime? ResetAt { get; set; }
    public bool AutoOptedOut { get; set; }
}

/// <summary>
/// Connection details for reaching an agent's LLM/terminal.
/// </summary>
public class AgentConnectionInfo
{
    public string? McpSessionId { get; set; }
    public string? AcpHost { get; set; }
    public int? AcpPort { get; set; }
    public string? A2aEndpoint { get; set; }
    public string? ApiProviderId { get; set; }
    public string? ModelTier { get; set; }
}

/// <summary>
/// Reference to a task an agent is working on (for distributed focus tracking).
/// </summary>
public class AgentTaskRef
{
    public string FocusKey { get; set; } = "";
    public string TaskId { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time of construction, not the time the task was actually handed over.
    /// </summary>
    public DateTime AssignedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Request to register a new agent in the registry.
/// </summary>
public class AgentRegistration
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public string WorkstationName { get; set; } = "";
    public string BridgeId { get; set; } = "";
    public string BridgeName { get; set; } = "";
    public string Kind { get; set; } = "api";
    public string? Uid { get; set; }
    public List<string> Skills { get; set; } = [];
    public int MaxConcurrency { get; set; } = 1;
    public AgentConnectionInfo? Connection { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
