namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Boot defaults for the heartbeat triage pipeline.
///
/// Pulse cadence, model, and the enabled switch are also editable live via
/// the heartbeat triage runtime without a restart; these values seed it.
/// </summary>
public sealed class HeartbeatTriageOptions
{
    /// <summary>Endpoint used by the triage driver.</summary>
    public string? Endpoint { get; set; }

    /// <summary>Seconds between pulses. Default 300 (5 minutes).</summary>
    public int PulseIntervalSeconds { get; set; } = 300;
    /// <summary>Chat model for the triage completion.</summary>
    public string ChatModel { get; set; } = "qwen3-vl-8b";
    /// <summary>Sampling temperature for the triage completion.</summary>
    public float Temperature { get; set; } = 0.1f;
    /// <summary>Safety cap on the produced report summary.</summary>
    public int MaxTokens { get; set; } = 256;
    /// <summary>False ⇒ no pulses fire.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Seed for the synthesize-notes switch.</summary>
    public bool SynthesizeNotes { get; set; }
    /// <summary>Agent id whose reply is treated as synthesis.</summary>
    public string? SynthesisAgentId { get; set; }
    /// <summary>Agent id that escalations are dispatched to.</summary>
    public string? EscalationAgentId { get; set; }
    /// <summary>Reply target for synthesis writes.</summary>
    public string? SynthesisReplyTo { get; set; }
    /// <summary>Seed for the triage driver: "openai", "agent" or "http".</summary>
    public string Driver { get; set; } = "http";
    /// <summary>Driver=agent only: the agent to send tasks to.</summary>
    public string AgentProviderId { get; set; } = "claude";
    /// <summary>Driver=agent only: model tier passed as a routing hint.</summary>
    public string AgentModelTier { get; set; } = "Haiku";
    /// <summary>Driver=agent only: per-task budget in seconds.</summary>
    public int AgentTimeoutSeconds { get; set; } = 30;
    /// <summary>Seed for the model scope: "keyed" or "tenant".</summary>
    public string ModelScope { get; set; } = "keyed";
    /// <summary>
    /// Attach the per-sweep summary to the item thread. On by default.
    /// </summary>
    public bool AttachSummaryToItemThread { get; set; } = true;
    /// <summary>
    /// Pulse interval (seconds) used instead of <see cref="PulseIntervalSeconds"/>
    /// while there is recent inbox activity.
    /// </summary>
    public int ActiveStatePulseIntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Window (seconds) used to decide whether a pulse tick is active: inbox
    /// activity inside the window makes the tick active.
    /// </summary>
    public int ActivityWindowSeconds { get; set; } = 300;
}
