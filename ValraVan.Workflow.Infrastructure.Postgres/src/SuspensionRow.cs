namespace ValraVan.Workflow.Infrastructure.Postgres;

using System.Text.Json;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.EntityFrameworkCore;

/// <summary>One row of the <c>case_suspensions</c> table — the external pending-work view.</summary>
public sealed class SuspensionRow
{
    /// <summary>The request id (primary key, correlates the request and the reply).</summary>
    public string RequestId { get; set; } = string.Empty;

    /// <summary>The owning workflow/case.</summary>
    public string WorkflowId { get; set; } = string.Empty;

    /// <summary>The suspended token's id.</summary>
    public long TokenId { get; set; }

    /// <summary>The suspend effect's index within its step.</summary>
    public int EffectIndex { get; set; }

    /// <summary>The suspending transition.</summary>
    public string TransitionId { get; set; } = string.Empty;

    /// <summary>The serialized <see cref="SuspendEnvelope"/>.</summary>
    public string EnvelopeJson { get; set; } = string.Empty;

    /// <summary>When the suspension began.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>The saga correlation id (null outside a saga).</summary>
    public string? SagaCorrelationId { get; set; }

    /// <summary>When the suspension expires; null = no expiry.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>The child case this suspension waits on (B4), or null.</summary>
    public string? ChildCaseId { get; set; }
}
