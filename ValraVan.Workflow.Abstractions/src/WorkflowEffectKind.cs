namespace ValraVan.Workflow.Abstractions;

/// <summary>Outcome effect kinds a transition's target can declare (architecture
/// §3.2): invoke a plugin operation, POST a webhook, assign a field, or start a
/// scoped subprocess. <c>StatusProjection</c>, <c>WaitForJobKey</c> and
/// <c>Fail</c> are v0.5.</summary>
public enum WorkflowEffectKind
{
    /// <summary>
    /// Values here mirror EffectDispatch names, so keep the two in step when renaming.
    /// </summary>
    PluginOp,
    Webhook,
    SetField,
    Subprocess,

    /// <summary>Descriptive semantic-status label set on the case (plan item 18):
    /// INERT, no execution — it only rides the crossing to be read. Recorded in
    /// the effect log (plugin namespace "workflow.effect.* NEVER-gap audit")
    /// exactly like SetField.</summary>
    StatusProjection,

    /// <summary>Engine-level hard termination (plan item 8 /
    /// <c>FailWithEffect</c>): the instance goes terminal Failed — NOT
    /// compensating — with a human-readable reason; peer branches are
    /// canceled (their own compensations run). Emitted when compensation
    /// itself fails: "unwind only unwinds work that went right".</summary>
    Fail
}
