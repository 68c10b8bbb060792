namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Periodic reconciliation service (plan §7.2) — the backstop for missed
/// or failed AI runs, detecting staleness by event count and elapsed
/// time edge condition.
/// </summary>
public interface IInboxReconciler
{
    /// <summary>
    /// Works on one tenant and aggregate key per call.
    /// </summary>
    Task ReconcileAggregateAsync(
        string tenantId, string aggregateKey,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Carries the same tenant and aggregate key that ReconcileAggregateAsync takes, plus a Source.
/// </summary>
public sealed record InboxReconciliationCandidate(
    string TenantId, string AggregateKey, string Source);
