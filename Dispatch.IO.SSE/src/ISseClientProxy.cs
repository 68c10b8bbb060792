/*
 * Contract for sending a named method call with a byte payload, cancellable, to some target.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dispatch.IO.SSE;

public interface ISseClientProxy
{
    Task SendAsync(string method, ReadOnlyMemory<byte> payload, CancellationToken ct);
}
