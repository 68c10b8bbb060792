namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Approval gate port (plan §6.4) — mirrors POV activation semantics.
/// Default behaviour when no policy exists: announce creation and take
/// no further action until the inbox is approved. Consensus Causality
/// (plan §6.8) integration hook is behind this seam.
/// </summary>
public interface IInboxGate
{
    /// <summary>
    /// Decided per tenant and actor only; no inbox is passed, so it runs before one exists.
    /// </summary>
    Task<InboxGateDecision> EvaluateCreationAsync(
        string tenantId, string actorId,
        CancellationToken cancellationToken = default);
}

public sealed record InboxGateDecision(
    bool RequiresApproval, bool CallerCanApprove)
{
    /// <summary>
    /// Needs no approval and lets the caller approve.
    /// </summary>
    public static readonly InboxGateDecision Open = new(false, true);
}
