namespace ValraVan.Workflow.Abstractions;

/// <summary>What happens to events that match an automation rule but no
/// workflow start-trigger (config-machine handoff).</summary>
public enum WorkflowOrphanPolicy
{
    /// <summary>Reject the event at ingest (ApiException400) — during an archi
    /// change, no event should go unhandled (plan "Consequences": block).</summary>
    Block,

    /// <summary>Drop the event; only the job-result / audit trail remains.</summary>
    Drop
}
