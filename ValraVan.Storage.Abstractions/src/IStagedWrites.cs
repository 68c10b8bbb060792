namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Captures work done after a <see cref="IStagedWriteTracker"/> snapshot so a failed batch can remove it.
/// </summary>
public interface IStagedWriteTracker
{
    /// <summary>
    /// Call this before the batch starts; only writes made after the capture are tracked.
    /// </summary>
    IStagedWrites Capture();
}

public interface IStagedWrites
{
    void DiscardAdded();
}
