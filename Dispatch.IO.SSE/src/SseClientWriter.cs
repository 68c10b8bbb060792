using System.Buffers;
using System.Text;

namespace Dispatch.IO.SSE;

/// <summary>
/// Writes Server-Sent Events frames (<c>event:</c> line, one <c>data:</c> line per payload line,
/// blank line) to one client's response stream, one frame at a time.
/// </summary>
public sealed class SseClientWriter
{
    private readonly Stream _body;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <param name="body">The open response stream of the client.</param>
    /// <param name="userId">The signed-in user of the connection, used for per-user addressing.</param>
    public SseClientWriter(Stream body, string? userId = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        _body = body;
        UserId = userId;
    }

    /// <summary>The user the connection belongs to, or <c>null</c> when anonymous.</summary>
    public string? UserId { get; }

    /// <summary>Writes one event and flushes it to the client.</summary>
    public async Task WriteEventAsync(string eventType, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var frame = BuildFrame(eventType, data.Span);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _body.WriteAsync(frame.WrittenMemory, ct).ConfigureAwait(false);
            await _body.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static ArrayBufferWriter<byte> BuildFrame(string eventType, ReadOnlySpan<byte> data)
    {
        var buffer = new ArrayBufferWriter<byte>(data.Length + eventType.Length + 16);
        buffer.Write("event: "u8);
        Encoding.UTF8.GetBytes(eventType, buffer);
        buffer.Write("\n"u8);

        // CR, LF and CRLF all end a line for the reader, so each payload line gets its own data:
        // field and the reader joins them back with LF.
        while (true)
        {
            var end = data.IndexOfAny((byte)'\r', (byte)'\n');
            buffer.Write("data: "u8);
            buffer.Write(end < 0 ? data : data[..end]);
            buffer.Write("\n"u8);
            if (end < 0)
            {
                break;
            }

            var next = end + (data[end] == '\r' && end + 1 < data.Length && data[end + 1] == '\n' ? 2 : 1);
            data = data[next..];
        }

        buffer.Write("\n"u8);
        return buffer;
    }
}
