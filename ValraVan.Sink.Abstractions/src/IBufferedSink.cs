/*
 * Declares asynchronous writes of one entry or many; because T is contravariant, a sink for a base
 * type also accepts derived types.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Sink.Abstractions;

public interface IBufferedSink<in T>
{
    Task WriteAsync(T entry, CancellationToken ct = default);
    Task WriteBatchAsync(IEnumerable<T> entries, CancellationToken ct = default);
}
