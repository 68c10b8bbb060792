/*
 * Immutable record of one member's outcome kind, optional error code and attempt number.
 */
namespace ValraVan.CollectiveOps.Abstractions;

public sealed record MemberOutcome(
    string MemberId,
    MemberActionOutcomeKind Kind,
    string? ErrorCode,
    int Attempt);
