using StackExchange.Redis;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Redis <see cref="ITelegramRunStatus"/> — the shared record that lets every
/// gateway replica update the one progress message a Telegram run owns, no
/// matter which replica handled each event.
///
/// Three keys per run:
/// <list type="bullet">
/// <item><c>telegram:run:{runId}:message</c> — the progress message's id;</item>
/// <item><c>telegram:run:{runId}:tools</c> — completed tool calls, an atomic
/// counter (<c>INCR</c>) so concurrent replicas cannot lose increments;</item>
/// <item><c>telegram:run:{runId}:redraw-gate</c> — the render gate; see
/// <see cref="TryTakeRedrawSlotAsync"/>.</item>
/// </list>
/// The message id and the counter carry a two-hour TTL, so a run that never
/// finishes leaves no state behind; a finish normally clears the keys directly.
/// </summary>
public sealed class RedisTelegramRunStatus : ITelegramRunStatus
{
    private static readonly TimeSpan RunTtl = TimeSpan.FromHours(2);

    /// <summary>
    /// How often a run may edit its progress message. Telegram allows about one
    /// message edit per second per chat; three seconds is comfortably inside that
    /// and still lets a reader watch a long run move.
    /// </summary>
    private static readonly TimeSpan RedrawInterval = TimeSpan.FromSeconds(3);

    private readonly IDatabase _db;

    public RedisTelegramRunStatus(IConnectionMultiplexer redis)
    {
        _db = redis.GetDatabase();
    }

    public async Task<long?> GetMessageIdAsync(string runId, CancellationToken ct = default)
    {
        var value = await _db.StringGetAsync(MessageKey(runId));
        // A missing or non-numeric value reads as "no message yet".
        return value.HasValue && long.TryParse((string?)value, out var id) ? id : null;
    }

    public Task SetMessageIdAsync(string runId, long messageId, CancellationToken ct = default)
        => _db.StringSetAsync(MessageKey(runId), messageId, RunTtl);

    public async Task<long> CountToolAsync(string runId, CancellationToken ct = default)
    {
        // INCR creates the key at 1 when it is absent, so the first tool_end yields 1.
        var total = await _db.StringIncrementAsync(CountKey(runId));
        // The TTL is refreshed on every increment, so a long-running run keeps its counter two
        // hours past its last tool call.
        await _db.KeyExpireAsync(CountKey(runId), RunTtl);
        return total;
    }

    public async Task<long> GetToolCountAsync(string runId, CancellationToken ct = default)
    {
        var value = await _db.StringGetAsync(CountKey(runId));
        // A missing counter reads as 0, meaning no tool call has completed yet.
        return value.HasValue && long.TryParse((string?)value, out var n) ? n : 0;
    }

    /// <summary>
    /// Takes the run's render slot: a plain <c>SET … NX EX</c> on its own key,
    /// <c>telegram:run:{runId}:redraw-gate</c>, so only the first caller within
    /// <see cref="RedrawInterval"/> gets <c>true</c>.
    /// </summary>
    public Task<bool> TryTakeRedrawSlotAsync(string runId, CancellationToken ct = default)
        => _db.StringSetAsync(GateKey(runId), "1", RedrawInterval, When.NotExists);

    /// <summary>
    /// Deletes all three keys in one call; deleting keys that are already absent is not an error.
    /// </summary>
    public Task ClearAsync(string runId, CancellationToken ct = default)
        => _db.KeyDeleteAsync(new RedisKey[] { MessageKey(runId), CountKey(runId), GateKey(runId) });

    private static RedisKey MessageKey(string runId) => "telegram:run:" + runId + ":message";

    private static RedisKey CountKey(string runId) => "telegram:run:" + runId + ":tools";

    private static RedisKey GateKey(string runId) => "telegram:run:" + runId + ":redraw-gate";
}
