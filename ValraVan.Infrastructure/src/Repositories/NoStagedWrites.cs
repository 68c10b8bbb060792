using ValraVan.Storage.Abstractions;

namespace ValraVan.Infrastructure.Repositories;

/// <summary>
/// Tracker used when no staged-write tracker is registered: captures nothing, discards nothing.
/// </summary>
internal sealed class NoStagedWrites : IStagedWriteTracker, IStagedWrites
{
    public static readonly NoStagedWrites Instance = new();

    public IStagedWrites Capture() => this;

    public void DiscardAdded() { }
}
