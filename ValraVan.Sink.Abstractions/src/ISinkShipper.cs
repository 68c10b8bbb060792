/*
 * Declares a named shipper that sends a read-only list of entries asynchronously and returns a
 * SinkShipResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Sink.Abstractions;

public interface ISinkShipper<T>
{
    string SinkName { get; }
    Task<SinkShipResult> ShipBatchAsync(IReadOnlyList<T> entries, CancellationToken ct = default);
}
