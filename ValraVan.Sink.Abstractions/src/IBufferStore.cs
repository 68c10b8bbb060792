/*
 * Declares an asynchronously disposable store of JSON text. Callers append entries, peek batches
 * of BufferedEntry, acknowledge entries by id and request compaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Sink.Abstractions;

public interface IBufferStore : IAsyncDisposable
{
    Task AppendAsync(string json, CancellationToken ct = default);
    Task<IReadOnlyList<BufferedEntry>> PeekBatchAsync(int maxCount, CancellationToken ct = default);
    Task AcknowledgeAsync(IEnumerable<string> entryIds, CancellationToken ct = default);
    Task CompactAsync(CancellationToken ct = default);
    /// <summary>
    /// A synchronous property, so it can be read without awaiting.
    /// </summary>
    long EstimatedCount { get; }
}
