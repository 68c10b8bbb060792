using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Approval;

public sealed record ApprovalRaiseOutcome(
    ApprovalRaiseResult Result,
    string RequestId,
    IReadOnlyList<string> DeliveredVia);

public sealed record ApprovalAwaitOutcome(
    ApprovalStatus Status,
    string ConsentToken,
    bool TimedOut);

/// <summary>
/// PriorStatus is nullable, so a decision outcome may carry no earlier status.
/// </summary>
public sealed record ApprovalDecisionOutcome(
    ApprovalDecisionResult Result,
    ApprovalRequest Request,
    ApprovalStatus? PriorStatus);
