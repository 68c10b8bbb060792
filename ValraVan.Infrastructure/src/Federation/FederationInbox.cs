using Dispatch.IO;
using Dispatch.IO.Inbox.EfCore;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Where opened federated messages land before they are applied: one Dispatch inbox entry per
/// (sender, nonce), so a message offered again is a replay, and an arrival whose applier throws
/// stays queued and is retried on a later pass.
/// </summary>
public sealed partial class FederationInbox(
    ValraVanDbContext db,
    IEnumerable<IFederatedObjectApplier> appliers,
    ILogger<FederationInbox> logger,
    TimeProvider? clock = null)
{
    private const string KeyPrefix = "federation:";
    private const int DrainBatch = 100;
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>True once a message from <paramref name="from"/> with this nonce has landed.</summary>
    public Task<bool> HasSeenAsync(string from, byte[] nonce, CancellationToken ct)
    {
        var key = KeyFor(from, nonce);
        return db.Set<InboxEntry>().AsNoTracking().AnyAsync(e => e.IdempotencyKey == key, ct);
    }

    /// <summary>Stores the arrival (a duplicate is ignored), then applies everything that is due.</summary>
    public async Task LandAsync(string from, byte[] nonce, string kind, byte[] body, CancellationToken ct)
    {
        var entry = new InboxEntry
        {
            IdempotencyKey = KeyFor(from, nonce),
            MessageType = kind,
            Payload = body,
            Metadata = new Dictionary<string, string> { ["from"] = from },
        };
        if (await new EfCoreInboxStore(db, _clock).TryAddAsync(entry, ct).ConfigureAwait(false))
            await DrainAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Applies landed arrivals that are pending or whose back-off has passed; returns how many applied.</summary>
    public async Task<int> DrainAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var due = await db.Set<InboxEntry>()
            .Where(e => e.IdempotencyKey.StartsWith(KeyPrefix)
                        && (e.Status == EntryStatus.Pending
                            || (e.Status == EntryStatus.Failed && (e.RetryAfter == null || e.RetryAfter <= now))))
            .OrderBy(e => e.CreatedAt)
            .Take(DrainBatch)
            .ToListAsync(ct).ConfigureAwait(false);

        int applied = 0;
        foreach (var entry in due)
        {
            var from = entry.Metadata?.GetValueOrDefault("from") ?? string.Empty;
            var applier = appliers.FirstOrDefault(a => string.Equals(a.Kind, entry.MessageType, StringComparison.Ordinal));
            if (applier is null)
            {
                // Nothing here can act on this kind; it is set aside rather than retried.
                LogNoApplier(entry.MessageType, from);
                entry.Status = EntryStatus.DeadLetter;
                entry.LastError = "No applier for this kind.";
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await applier.ApplyAsync(new FederatedArrival(from, entry.MessageType, entry.Payload), ct).ConfigureAwait(false);
                entry.Status = EntryStatus.Dispatched;
                entry.ProcessedAt = _clock.GetUtcNow();
                entry.LastError = null;
                applied++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                entry.RetryCount++;
                entry.Status = EntryStatus.Failed;
                entry.LastError = ex.Message;
                var backoff = TimeSpan.FromSeconds(30 * Math.Pow(2, Math.Min(entry.RetryCount - 1, 10)));
                entry.RetryAfter = _clock.GetUtcNow() + (backoff < MaxBackoff ? backoff : MaxBackoff);
                LogHeld(ex, entry.MessageType, from, entry.RetryCount);
            }
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        return applied;
    }

    private static string KeyFor(string from, byte[] nonce) => KeyPrefix + from + ":" + Convert.ToHexString(nonce);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A federated {Kind} from {From} has no applier on this instance; set aside")]
    private partial void LogNoApplier(string kind, string from);

    [LoggerMessage(Level = LogLevel.Information, Message = "A federated {Kind} from {From} was not applied (attempt {Attempt}); it stays queued")]
    private partial void LogHeld(Exception ex, string kind, string from, int attempt);
}
