namespace Dispatch.IO;

/// <summary>How an operator settled a dead-letter entry; stored as the member name.</summary>
public enum DeadLetterResolution
{
    /// <summary>Sent back for another delivery.</summary>
    Retried,
    /// <summary>Dropped on purpose.</summary>
    Discarded,
    /// <summary>Handled by other means.</summary>
    Resolved,
}
