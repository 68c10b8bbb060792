namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>One row of the <c>workflow_token</c> table — a live token of a case.</summary>
public sealed class WorkflowTokenRow
{
    /// <summary>The owning workflow/case (column <c>case_id</c>).</summary>
    public string WorkflowId { get; set; } = string.Empty;

    /// <summary>The token id, unique within its case.</summary>
    public long TokenId { get; set; }

    /// <summary>The node the token sits on.</summary>
    public string Node { get; set; } = string.Empty;

    /// <summary>The token's merge scope.</summary>
    public string Scope { get; set; } = string.Empty;

    /// <summary>Whether the token is suspended.</summary>
    public bool Suspended { get; set; }

    /// <summary>The request id the suspended token waits on.</summary>
    public string? SuspendedRequestId { get; set; }
}
