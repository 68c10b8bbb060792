/*
 * Nodes and links are kept as raw JSON strings keyed by experience id and link id, so
 * serialization stays with the caller; beside them sit a recomputation queue of experience ids, a
 * tag index, hard/strong/soft link counts and a last-run time.
 */
namespace ValraVan.Application.Abstractions;

/// <summary>
/// Storage for experience graph nodes and links, the recomputation queue, the tag index
/// and link statistics.
/// </summary>
public interface IGraphStore
{
    Task<string> GetNodeJsonAsync(string experienceId, CancellationToken ct = default);
    Task SetNodeJsonAsync(string experienceId, string json, CancellationToken ct = default);
    Task<string> GetLinkJsonAsync(string linkId, CancellationToken ct = default);
    Task SetLinkJsonAsync(string linkId, string json, CancellationToken ct = default);
    Task DeleteLinkAsync(string linkId, CancellationToken ct = default);
    /// <summary>
    /// Takes a limit on how many queued ids to read; GetRecomputeQueueLengthAsync gives the queue's
    /// size.
    /// </summary>
    Task<List<string>> GetRecomputeQueueAsync(int limit, CancellationToken ct = default);
    Task EnqueueForRecomputationAsync(string experienceId, CancellationToken ct = default);
    Task<long> GetRecomputeQueueLengthAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> GetMultipleNodeJsonAsync(IReadOnlyCollection<string> experienceIds, CancellationToken ct = default);

    /// <summary>
    /// Takes node entries and link entries as separate lists in a single call.
    /// </summary>
    Task SetBatchAsync(
        IReadOnlyList<KeyValuePair<string, string>> nodeEntries,
        IReadOnlyList<KeyValuePair<string, string>> linkEntries,
        CancellationToken ct = default);

    /// <summary>
    /// Receives both the previous and the new tag list for one experience.
    /// </summary>
    Task UpdateTagIndexAsync(string experienceId, IReadOnlyList<string> previousTags, IReadOnlyList<string> newTags, CancellationToken ct = default);
    Task<HashSet<string>> GetExperienceIdsByTagAsync(string tag, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetIndexedTagsAsync(string experienceId, CancellationToken ct = default);
    Task SetIndexedTagsAsync(string experienceId, IReadOnlyList<string> tags, CancellationToken ct = default);
    /// <summary>
    /// Streams link values as an async sequence read with await foreach, instead of returning them
    /// as one list.
    /// </summary>
    IAsyncEnumerable<string> ScanLinkValuesAsync(CancellationToken ct = default);
    /// <summary>
    /// Counts come back as a named tuple in the same Hard, Strong, Soft order that
    /// SetLinkCountsAsync takes them.
    /// </summary>
    Task<(long Hard, long Strong, long Soft)> GetLinkCountsAsync(CancellationToken ct = default);
    Task SetLinkCountsAsync(long hard, long strong, long soft, CancellationToken ct = default);
    Task SetLastComputationRunAsync(DateTime timestampUtc, CancellationToken ct = default);
    /// <summary>
    /// May return null, so callers must handle the no-value case.
    /// </summary>
    Task<DateTime?> GetLastComputationRunAsync(CancellationToken ct = default);
}
