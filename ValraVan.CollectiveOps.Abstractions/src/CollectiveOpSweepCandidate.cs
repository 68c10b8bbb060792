/*
 * Immutable record of an operation's status and election mode, and whether it has a deadline and a
 * predicate.
 */
namespace ValraVan.CollectiveOps.Abstractions;

public sealed record CollectiveOpSweepCandidate(
    string OperationId,
    string TenantId,
    CollectiveOpStatus Status,
    ElectionMode Mode,
    bool HasDeadline,
    bool HasPredicate);
