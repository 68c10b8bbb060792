using System.Buffers.Binary;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValraVan.Infrastructure.Federation;

/// <summary>The relay, reached over the network — release twelve's transport.</summary>
/// <remarks>
/// <para>
/// Release eleven put the server and the client in one process to prove the exchange
/// works; this is the same conversation with a wire in it. The protocol does not
/// change: <see cref="RelayServer"/> still holds nothing past fourteen days and still
/// cannot read what it carries, and an instance still decides when and how often it
/// collects. A second instance has no way in — there is nothing here it could call.
/// </para>
/// <para>
/// Two refusals are distinct from "nothing was waiting", and are logged. A missing
/// credential and a relay that is simply not there look like an empty inbox from the
/// outside, and an operator cannot tell the difference any other way.
/// </para>
/// </remarks>
public sealed partial class HttpRelayClient : IRelayClient
{
    private readonly HttpClient _client;
    private readonly ILogger<HttpRelayClient> _logger;

    /// <summary>What a single collection will read, and no more.</summary>
    /// <remarks>
    /// <para>
    /// An inbox is bounded — the relay refuses past its cap — but previously this
    /// client read the whole body into memory on trust. One pathological response, or
    /// a relay pointed at the wrong thing, could exhaust the process before anything
    /// was even parsed. The limit is checked twice: against <c>Content-Length</c>, and
    /// against the bytes actually read for a stream that declares no length or lies
    /// about it.
    /// </para>
    /// <para>
    /// Sixteen mebibytes is generous for a message.
    /// </para>
    /// </remarks>
    public const int MaximumCollectionBytes = 16 * 1024 *
                                             1024;

    /// <param name="client">
    /// One per relay. <c>RelayEndpointHandler</c> stamps the credential on every
    /// request, so nothing that calls this ever holds the secret.
    /// </param>
    public HttpRelayClient(
        HttpClient client,
        ILogger<HttpRelayClient>? logger = null)
    {
        _client = client;
        _logger = logger ?? NullLogger<HttpRelayClient>.Instance;
    }

    /// <inheritdoc />
    public async Task<string?> DeliverAsync(
        string toFingerprint,
        byte[] framed,
        CancellationToken ct)
    {
        // A blank fingerprint would give an empty path segment, so it is refused before any
        // request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(toFingerprint);
        ArgumentNullException.ThrowIfNull(framed);

        using ByteArrayContent content = new(framed);
        content.Headers.ContentType =
            new MediaTypeHeaderValue("application/octet-stream");

        using HttpResponseMessage response = await _client
            .PostAsync(
                $"outbox/{Uri.EscapeDataString(toFingerprint)}",
                content,
                ct)
            .ConfigureAwait(false);

        // Null means the relay accepted the message. Any string is a refusal, and it carries only
        // the status code.
        return response.IsSuccessStatusCode
            ? null
            // Deliberately coarse. A failure body can carry what the caller asked and
            // what the relay answered; the route permits nothing in it, and the route
            // is the fault that matters.
            : $"The relay would not take the message: {(int)response.StatusCode}.";
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<byte[]>> CollectAsync(
        string forFingerprint,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(forFingerprint);

        using HttpResponseMessage response = await _client
            .GetAsync(
                $"inbox/{Uri.EscapeDataString(forFingerprint)}",
                HttpCompletionOption.ResponseHeadersRead,
                ct)
            .ConfigureAwait(false);

        // 204 is itself a success code, so it is answered here as an empty inbox, before the
        // refusal check, and is not logged.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return [];
        }

        if (!response.IsSuccessStatusCode)
        {
            LogCollectionRefused(
                forFingerprint,
                (int)response.StatusCode);
            return [];
        }

        // ContentLength is nullable and a comparison with null is false, so a body with no
        // declared length goes on to the measured check.
        if (response.Content.Headers.ContentLength > MaximumCollectionBytes)
        {
            LogCollectionTooLarge(
                forFingerprint,
                response.Content.Headers.ContentLength ?? -1L);
            return [];
        }

        byte[] bytes = await ReadBoundedAsync(response.Content, ct)
            .ConfigureAwait(false);

        // The length can be absent or wrong, so the measured read is the real test.
        // Everything read is dropped rather than some of it — a truncated collection
        // would decode and deliver half an inbox, which is worse than none.
        if (bytes.Length > MaximumCollectionBytes)
        {
            LogCollectionTooLarge(forFingerprint, bytes.Length);
            return [];
        }

        return Split(bytes);
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        CancellationToken ct)
    {
        await using Stream stream = await content
            .ReadAsStreamAsync(ct)
            .ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaximumCollectionBytes)
            {
                break;
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Pulls a body of length-prefixed dispatches apart into individual messages.
    /// Each one is verified on its own downstream, so nothing here trusts the framing
    /// — a body that does not parse simply yields what it can.
    /// </summary>
    private static List<byte[]> Split(byte[] bytes)
    {
        List<byte[]> messages = [];
        int offset = 0;
        // Four bytes are needed for the big-endian length prefix; a shorter tail is left unread.
        while (offset + 4 <= bytes.Length)
        {
            var length = BinaryPrimitives
                .ReadInt32BigEndian(bytes.AsSpan(offset));
            // A set top bit reads as negative. Comparing against the bytes remaining avoids
            // overflowing offset + 4 + length. A 10-byte body with prefix 6 yields one 6-byte
            // message and ends at offset 10; a prefix of 7 stops the loop with nothing taken.
            if (length < 0 || length > bytes.Length - offset - 4)
            {
                break;
            }

            // Each message is copied out, so it does not share the collection buffer.
            messages.Add(bytes.AsSpan(offset + 4, length).ToArray());
            offset += 4 + length;
        }

        return messages;
    }

    [LoggerMessage(
        EventId = 5301,
        Level = LogLevel.Warning,
        Message = "The relay refused a collection for {Fingerprint}: HTTP {StatusCode}. Nothing was collected — check the relay address and credential.")]
    private partial void LogCollectionRefused(
        string fingerprint,
        int statusCode);

    [LoggerMessage(
        EventId = 5302,
        Level = LogLevel.Warning,
        Message = "The relay is holding more for {Fingerprint} than this instance will read ({Bytes} bytes). Nothing was collected and this will not clear on its own.")]
    private partial void LogCollectionTooLarge(
        string fingerprint,
        long bytes);
}
