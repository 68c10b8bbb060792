using ValraVan.SharedKernel;

namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Relevance status of an exploration boundary.
/// </summary>
public enum BoundaryStatus
{
    Relevant = 0,
    OutOfScope = 1,
    Unexplored = 2,
    ConfirmedClean = 3,
}

/// <summary>
/// Status of a cursor.
/// </summary>
public enum CursorStatus
{
    Active = 0,
    Synthesizing = 1,
    Archived = 2,
}

/// <summary>
/// Status of a finding.
/// </summary>
public enum FindingStatus
{
    Open = 0,
    Verified = 1,
    Dismissed = 2,
}

/// <summary>
/// Processing mode of a focus task.
/// </summary>
public enum FocusMode
{
    Staging = 0,
    Exploring = 1,
    AwaitingDecision = 2,
    Committed = 3,
}

/// <summary>
/// Lifecycle status of a focus task (Active/Dormant/Processed/Dismissed).
/// </summary>
public enum FocusStatus
{
    /// <summary>
    /// Active is 0, so an unset focus status reads as Active.
    /// </summary>
    Active = 0,
    Dormant = 1,
    Processed = 2,
    Dismissed = 3,
    /// <summary>Another name for Processed, the status a commit sets.</summary>
    Committed = Processed,
}

/// <summary>
/// Task claim status (Pending/Claimed/Completed).
/// </summary>
public enum FocusTaskStatus
{
    /// <summary>
    /// Pending is 0, so an unset claim status reads as Pending.
    /// </summary>
    Pending = 0,
    Claimed = 1,
    Completed = 2,
    /// <summary>Other names: Open and Available for Pending, Done for Completed.</summary>
    Open = Pending,
    Available = Pending,
    Done = Completed,
}

/// <summary>
/// Tier of model to use for work on a focus task (Cheap Haiku / Capable Sonnet / Most Capable Opus).
/// </summary>
public enum ModelTier
{
    /// <summary>
    /// Values start at 1, so a default ModelTier of 0 matches no named tier.
    /// </summary>
    Haiku = 1,
    Sonnet = 2,
    Opus = 3,
    Deep = 4,
}

/// <summary>
/// Category of a version branch.
/// </summary>
public enum VersionBranchCategory
{
    Feature = 0,
    Fix = 1,
    Release = 2,
    Other = 3,
}
