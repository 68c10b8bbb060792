namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Issues monotonically increasing sequence numbers for <see cref="IEventStore"/> appends.
/// </summary>
public interface IEventSequenceAllocator
{
    /// <summary>
    /// Allocates a contiguous range of sequence numbers. Values increase with <c>commit_ts</c>, not with
    /// row visibility inside an uncommitted transaction.
    /// </summary>
    Task<IReadOnlyList<long>> AllocateAsync(int count, CancellationToken cancellationToken = default);
}
