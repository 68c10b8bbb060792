namespace ValraVan.Workflow.Abstractions;

/// <summary>How a cancel propagates to touring flock children: cancel them
/// (with their compensations) or orphan them to finish independently.</summary>
public enum CancelPolicy
{
    /// <summary>
    /// Children are canceled and their own compensations run; Leave orphans them to finish on their
    /// own.
    /// </summary>
    Compensate,
    Leave
}
