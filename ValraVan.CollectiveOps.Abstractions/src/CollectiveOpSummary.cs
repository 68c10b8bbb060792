/*
 * Immutable read model of an operation's status and member tallies, with optional times of SLA
 * breach and stall.
 */
namespace ValraVan.CollectiveOps.Abstractions;

public sealed record CollectiveOpSummary(
    string OperationId,
    string TenantId,
    CollectiveOpStatus Status,
    int Total,
    int Achieved,
    int Diverged,
    int Failed,
    double AchievedFraction,
    DateTimeOffset? SlaBreachedAt = null,
    DateTimeOffset? StalledAt = null);
