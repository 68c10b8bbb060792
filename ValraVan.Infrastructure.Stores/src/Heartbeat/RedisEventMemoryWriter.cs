using System.Text.Json;
using ValraVan.Application.Heartbeat;
using ValraVan.Application.Heartbeat.Models;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// The heartbeat memory window: every triaged event is pushed, newest first, onto the Redis list
/// <c>heartbeat:memory:window</c> as <c>{"S": summary, "T": tier, "At": time}</c>, the entry the
/// admin memory endpoint and the UI read; the list keeps the newest <see cref="WindowSize"/>.
/// Registered as an enricher so the triage handler hands it each event; it adds no text.
/// </summary>
public sealed class RedisEventMemoryWriter : IEventEnricher, IEventMemoryWriter
{
    private const string MemoryKey = "heartbeat:memory:window";
    private const int WindowSize = 200;

    private readonly IConnectionMultiplexer _redis;

    public RedisEventMemoryWriter(IConnectionMultiplexer redis)
    {
        _redis = redis;
    }

    public string Name => "memory-window";

    public Task<string?> EnrichAsync(SystemEvent evt, CancellationToken ct) => Task.FromResult<string?>(null);

    public async Task RecordAsync(SystemEvent evt, string tier, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // The same summary the rules triage falls back to: Summary, then EntityTitle, then source and type.
        var summary = RulesTriage.Classify(evt).Summary;
        var entry = JsonSerializer.Serialize(new { S = summary, T = tier, At = evt.Timestamp.UtcDateTime });

        var db = _redis.GetDatabase();
        await db.ListLeftPushAsync(MemoryKey, entry).ConfigureAwait(false);
        await db.ListTrimAsync(MemoryKey, 0, WindowSize - 1).ConfigureAwait(false);
    }
}
