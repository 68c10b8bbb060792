using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// A typed, peer-origin intention — the wire contract of an intra-grid peer
/// sync event.
///
/// <para>
/// Each intent carries a per-origin <see cref="Version"/> and a
/// <see cref="CommandId"/> idempotency key, so that a receiver can discard
/// stale or redelivered intents.
/// </para>
/// </summary>
/// <param name="Kind">The authored-state kind.</param>
/// <param name="Version">Per-origin version.</param>
/// <param name="CommandId">Intention idempotency key.</param>
/// <param name="Payload">The JSON-serialized full row (opaque passthrough).</param>
/// <param name="TargetOrigin">
/// Optional addressed-transport filter; <c>null</c> means broadcast.
/// </param>
public sealed record SyncIntent(string Kind, int Version, string CommandId, JsonElement Payload, string? TargetOrigin = null)
{
    /// <summary>Web defaults — camelCase names, case-insensitive read.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Wire field: <c>kind</c> — the authored-state kind.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = Kind;

    /// <summary>Wire field: <c>v</c> — the per-origin version.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = Version;

    /// <summary>Wire field: <c>commandId</c> — the idempotency key.</summary>
    [JsonPropertyName("commandId")]
    public string CommandId { get; init; } = CommandId;

    /// <summary>Wire field: <c>payload</c> — the JSON-serialized full row.</summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; init; } = Payload;

    /// <summary>
    /// Wire field: <c>targetOrigin</c> — optional addressed-transport filter
    /// (<c>null</c> / absent = broadcast).
    /// </summary>
    [JsonPropertyName("targetOrigin")]
    public string? TargetOrigin { get; init; } = TargetOrigin;

    /// <summary>
    /// Parses an intent payload into a typed intent, or <c>null</c>
    /// when the bytes are not a recognisable intent.
    /// </summary>
    public static SyncIntent? TryRead(ReadOnlySpan<byte> payload)
    {
        try
        {
            // A JSON null literal deserializes to null rather than throwing, and absent fields are
            // left at their defaults instead of failing the read.
            var intent = JsonSerializer.Deserialize<SyncIntent>(payload, Json);
            // Kind is the only field validated here: a missing, empty or whitespace kind is
            // treated as unrecognisable and dropped like malformed bytes.
            return intent is null || string.IsNullOrWhiteSpace(intent.Kind) ? null : intent;
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed; any other exception from deserialization still
            // reaches the caller.
            return null;
        }
    }
}
