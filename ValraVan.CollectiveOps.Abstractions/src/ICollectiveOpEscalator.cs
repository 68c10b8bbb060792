namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Fire-and-forget embedding-host escalation hook (§6.5 — Time-Based SLAs are a HOST
/// concern, not a kernel concern). There is NO internal clock or scheduler in CollectiveOps.Abstractions
/// (clocks/jobs/retry loops stay outside the substrate); the host wires a real implementation (Quartz
/// JobDetail / Hangfire Job.Schedule). v1 ships only the null default
/// (<c>NullCollectiveOpEscalator</c>), which silently drops every call. This is host-OWNED, not meant to
/// be routinely consumed elsewhere — no consumer constructs it outside this embedding host yet.
/// </summary>
public interface ICollectiveOpEscalator
{
    /// <summary>The SLA deadline elapsed — escalate per the policy's <c>escalationRef</c>.</summary>
    Task EscalateSlaBreachAsync(CollectiveOperation op, DateTimeOffset deadline, CancellationToken ct = default);

    /// <summary>A DECIDED, not-yet-cleared anomaly stopped the op (§6.5) — escalate so a human
    /// sees the stall rather than the op just sitting in <c>Failed</c>. <paramref name="reason"/> names
    /// the anomaly (e.g. the rejected member's id).</summary>
    Task EscalateStalledAsync(CollectiveOperation op, string reason, CancellationToken ct = default);

    /// <summary>The anomaly that stopped the op was explicitly cleared — the host's pager MUST
    /// stop paging for it. Without this hook, the escalation just happened would leave the host's pager
    /// firing forever after the human cleared it.</summary>
    Task NotifyStallClearedAsync(CollectiveOperation op, CancellationToken ct = default);
}
