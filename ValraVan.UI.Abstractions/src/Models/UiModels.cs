namespace ValraVan.UI.Abstractions.Models;

// UI display model for one participating agent (§4.2). This is the
// agent-list-view card the Participating Agents tab builds up from the
// host's authoritative sources (design doc §4 "Agent-list-view card
// sources"). All identity/coordination-binding/resource-binding
// fields are read-only here — that display→edit demotion is not
// this model's job. It is a plain DTO (settable
// get/set), so Razor two-way binding / computed-column sorting can
// mutate it in place and the host re-snapshot-swaps it as a whole; it is
// never shared by reference across the boundary.

/// <summary>
/// One participating agent's identity, binding (read-only here), skills,
/// and current activity (design doc §4.2's display rows: identity Agent
/// Name/Friendly Name/Role/Status, coordination binding Workstation
/// Name/Bridge Name/Borrowable, resource binding Skills + Max
/// Concurrency + Current Tasks).
/// </summary>
public sealed class UiAgentCard
{
    /// <summary>The agent's Registry-issued identifier (displayed read-only; not user-editable).</summary>
    public string AgentId { get; set; } = "";

    /// <summary>The agent's system name (mostly internal; displayed read-only).</summary>
    public string Name { get; set; } = "";

    /// <summary>The host-assigned per-instance friendly name (e.g. "Design-Agent-1").</summary>
    public string FriendlyName { get; set; }

    /// <summary>How the agent works (design doc §4.2 Role): a human, an AI agent, or a pure-API (non-AI) agent.</summary>
    public string Role { get; set; } = "";

    /// <summary>The UI's own current status knowledge of this agent (design doc §4.2 Status row).</summary>
    public UiAgentStatus Status { get; set; }

    /// <summary>The workstation this agent is assigned to; read-only here (design doc §4.2 Identity Workstation Name).</summary>
    public string WorkstationName { get; set; } = "";

    /// <summary>
    /// The bridge mechanism and mode this agent uses, e.g.
    /// "chatbox-computeruse" / "api-only" (design doc §4.2 Identity Bridge
    /// Name). Read-only here.
    /// </summary>
    public string BridgeName { get; set; } = "";

    /// <summary>
    /// The agent's contract kind (§C) — e.g. "api" (ACD-driven request/
    /// result verb, no bridge). It says NOT WHAT THE AGENT DOES (→ the
    /// CDAO Capability need it serves) and NOT HOW a bridge-driven agent
    /// is reached (→ the registered bridge ContextConfig_ts /
    /// chatbox–computeruse mode); it is the agent-driven/bridge-driven
    /// distinction alone. Read-only here.
    /// </summary>
    public string Kind { get; set; } = "api";

    /// <summary>Whether the operator may borrow this agent's compute (read-only, design doc §19d).</summary>
    public bool Borrowable { get; set; }

    /// <summary>
    /// The operator's per-agent local override of <see cref="Borrowable"/>
    /// (a "manual toggle"). <c>null</c> = no
    /// override, read the platform <see cref="Borrowable"/> field as-is
    /// (display only — NOT editable). <c>true</c>/<c>false</c> = an
    /// operator-set HOST-LOCAL override. Deliberately host-local, NOT a
    /// platform editable column: Operator Console admit/deny is
    /// platform-less-by-design (design doc §21 Non-Goal 3).
    /// </summary>
    public bool? BorrowableOverride { get; set; }

    /// <summary>Skills this agent is assigned, stored colon-delimited as in the Registry convention ("backend:qa:sysadmin").</summary>
    public List<string> Skills { get; set; } = new();

    /// <summary>Maximum concurrent tasks this agent may be assigned (default 1; the per-agent workflow-step capacity reads this).</summary>
    public int MaxConcurrency { get; set; } = 1;

    /// <summary>Task IDs currently assigned to this agent and not yet finished (display; empty when idle).</summary>
    public List<string> CurrentTasks { get; set; } = new();

    /// <summary>When this agent last sent a heartbeat (design doc §4.4: the Agent Display Table's synchronized wall-clock column).</summary>
    public DateTime LastHeartbeat { get; set; }
}
