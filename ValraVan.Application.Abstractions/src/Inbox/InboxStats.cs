namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Counts are init-only, so a stats snapshot cannot change after construction; any unset count
/// reads zero.
/// </summary>
public sealed class InboxStats
{
    public int TotalActive { get; init; }
    public int Pending { get; init; }
    public int Critical { get; init; }
    /// <summary>FUNC-INBOX-05 / F-U23-ARCH-06: pending approval-request
    /// items (typed domain content) are counted separately and excluded
    /// from <see cref="Pending"/> so an approval is not double-counted as a
    /// generic action.</summary>
    public int PendingApproval { get; init; }
}
