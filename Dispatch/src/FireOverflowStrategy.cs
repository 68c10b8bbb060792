namespace Dispatch;

/// <summary>
/// Specifies how fire-and-forget messages are handled when the bounded channel is full.
/// </summary>
public enum FireOverflowStrategy
{
    /// <summary>
    /// Silently drop messages without any notification when the channel is full.
    /// This is the best performance option but provides no visibility into dropped messages.
    /// </summary>
    DropSilent,

    /// <summary>
    /// Drop messages and log a warning when the channel is full.
    /// This provides visibility into message drops but requires logger allocation on each drop.
    /// </summary>
    DropWithWarning,

    /// <summary>
    /// Block the caller when the channel is full, applying backpressure.
    /// This ensures all messages are processed but can slow down message publishing.
    /// </summary>
    Backpressure
}
