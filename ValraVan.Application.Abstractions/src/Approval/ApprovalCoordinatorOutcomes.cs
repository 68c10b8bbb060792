using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Approval;

public sealed record ApprovalRaiseOutcome(
    ApprovalRaiseResult Result,
    string RequestId,
    IReadOnlyList<string> DeliveredVia);

/// <summary>
/// SignalUnavailable: no decision signal arrived in the wait window while the request is still
/// undecided (read as <see cref="TimedOut"/>).
/// </summary>
public sealed record ApprovalAwaitOutcome(
    ApprovalStatus Status,
    string ConsentToken,
    bool SignalUnavailable)
{
    /// <summary>The wait window elapsed with the request still undecided.</summary>
    public bool TimedOut => SignalUnavailable;
}

/// <summary>
/// PriorStatus is nullable, so a decision outcome may carry no earlier status.
/// </summary>
public sealed record ApprovalDecisionOutcome(
    ApprovalDecisionResult Result,
    ApprovalRequest? Request = null,
    ApprovalStatus? PriorStatus = null);
