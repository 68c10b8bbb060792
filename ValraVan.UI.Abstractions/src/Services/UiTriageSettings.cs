using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Settings snapshot for the triage dock. Every collection defaults to an empty array, so an
/// unpopulated instance lists no providers or agents rather than null.
/// </summary>
public sealed class UiTriageSettings
{
    /// <summary>
    /// Triage starts enabled and uses the "http" driver unless stored settings say otherwise.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? Endpoint { get; set; }
    public string Driver { get; set; } = "http";
    public string ChatModel { get; set; } = "qwen3-vl-8b";
    /// <summary>
    /// Float, so values such as 0.1 are stored approximately; compare with a tolerance rather than
    /// exact equality.
    /// </summary>
    public float Temperature { get; set; } = 0.1f;
    public int MaxTokens { get; set; } = 256;
    public string AgentProviderId { get; set; } = "claude";
    public string AgentModelTier { get; set; } = "Haiku";
    /// <summary>
    /// Whole seconds; nothing here rejects zero or negative values.
    /// </summary>
    public int AgentTimeoutSeconds { get; set; } = 30;
    public string ModelScope { get; set; } = "keyed";
    public bool AttachSummaryToItemThread { get; set; } = true;

    /// <summary>
    /// Autonomy pulse cadence (seconds). How often the triage tick
    /// loop checks whether a pulse is due at all. Effective cadence is
    /// the longer of this and <see cref="ActiveStatePulseIntervalSeconds"/>
    /// (worker state can only ever slow pulses, never accelerate them).
    /// </summary>
    public int PulseIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Worker-state-driven cadence floor (seconds). When at least one
    /// worker is Running/Paused, the per-tick gate uses
    /// <c>max(<see cref="PulseIntervalSeconds"/>, this)</c> so an
    /// active optimisation or watchdog session does not push more
    /// queue prompts than necessary. Set to 0 to disable the
    /// state-driven slowdown and use a single constant cadence.
    /// </summary>
    public int ActiveStatePulseIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Inbox-activity grace window (seconds) on top of a running worker.
    /// While a worker is busy AND the last intake event was within this
    /// window, the triage tick treats the ValraVan system as fully
    /// active and skips the pulse. Once the operator goes silent past
    /// the window, pulses resume even mid-optimisation/mid-watchdog —
    /// the user has signalled they want a status update. Set to 0 to
    /// keep the hard pause for the full duration of any busy worker.
    /// </summary>
    public int ActivityWindowSeconds { get; set; } = 300;

    /// <summary>
    /// Process boundary indicator: true when triage shares the UI host
    /// (in-process), false when triage runs as a separate Virtual Worker
    /// process. Surfaced as a read-only badge on the triage dock — the
    /// operator needs to know where the code runs but does not need to
    /// re-pick a worker form (the catalog's process boundary is the
    /// source of truth, not user state).
    /// </summary>
    public bool WorkersCoLocated { get; set; } = true;
    /// <summary>
    /// These three flags default to false, so an instance that was never filled in reports no
    /// classifier, no stored settings and no note synthesis.
    /// </summary>
    public bool ClassifierConfigured { get; set; }
    public bool HasStoredSettings { get; set; }
    public bool SynthesizeNotes { get; set; }
    public string? SynthesisReplyTo { get; set; }
    public string? EscalationAgentId { get; set; }
    public string? SynthesisAgentId { get; set; }
    /// <summary>
    /// Assigning null is not prevented by the type; the empty-array default only covers instances
    /// whose setter is never called.
    /// </summary>
    public IReadOnlyList<string> AvailableProviders { get; set; } = System.Array.Empty<string>();
    public IReadOnlyList<UiTriageAgent> AvailableAgents { get; set; } = System.Array.Empty<UiTriageAgent>();
}
