namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>Outcome of an action against one member.</summary>
public sealed record MemberActionResult(
    MemberActionOutcomeKind Kind,
    string? ErrorCode = null,
    string? Message = null);

/// <summary>Per-member live status.</summary>
public sealed record MemberStanding(
    MemberRef Member,
    MemberActionOutcomeKind? Outcome,
    PredicateState Predicate,
    string? LastError,
    int Attempt,
    int LastFoldedAttempt = 0);
