namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>One row of the <c>workflow_instance</c> table — the operator overview of one case.</summary>
public sealed class WorkflowInstanceRow
{
    /// <summary>The workflow/case id (primary key, column <c>case_id</c>).</summary>
    public string WorkflowId { get; set; } = string.Empty;

    /// <summary>The owning tenant.</summary>
    public string? TenantId { get; set; }

    /// <summary>The definition key the case runs.</summary>
    public string DefinitionKey { get; set; } = string.Empty;

    /// <summary>The definition version the case runs.</summary>
    public int DefinitionVersion { get; set; }

    /// <summary>The <c>WorkflowStatus</c> as its integer value.</summary>
    public int Status { get; set; }

    /// <summary>Live token count.</summary>
    public int TokenCount { get; set; }

    /// <summary>Suspended token count.</summary>
    public int SuspendedCount { get; set; }

    /// <summary>When the case started (UTC).</summary>
    public DateTime StartedAt { get; set; }

    /// <summary>When the case last changed (UTC).</summary>
    public DateTime LastEventAt { get; set; }

    /// <summary>Why the case failed, if it did.</summary>
    public string? FailureReason { get; set; }

    /// <summary>The role → identity map as JSON.</summary>
    public string ParticipantsJson { get; set; } = "{}";
}
