using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Application.Abstractions.Heartbeat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// Persists <see cref="SilentEventRecord"/>s to <c>silent_events</c>.
///
/// <para>Best-effort by contract — a failed write is logged as a warning rather than
/// thrown, because a broken audit write must not abort the signal in flight. Only
/// cancellation propagates.</para>
///
/// <para>Each write uses its own context. The audit row is observability, not the thing
/// being processed, so it is saved independently of the caller's transaction.</para>
/// </summary>
public sealed class EfCoreSilentEventLog(
    IDbContextFactory<ValraVanDbContext> dbFactory,
    ILogger<EfCoreSilentEventLog> logger) : ISilentEventLog
{
    /// <summary>
    /// Never throws except for cancellation. Record fields are copied one to one, apart from
    /// truncation to the column lengths.
    /// </summary>
    public async Task WriteAsync(SilentEventRecord @record, CancellationToken ct = default)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            db.SilentEvents.Add(new SilentEventEntity
            {
                Id = Guid.NewGuid(),
                TenantId = record.TenantId,
                Source = record.Source,
                EventType = record.EventType,
                Summary = Truncate(record.Summary, 1024),
                Urgency = record.Urgency,
                Category = record.Category,
                Reason = Truncate(record.Reason, 1024),
                ClassifiedAt = record.ClassifiedAt,
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Silent-event write failed for {Source} {EventType}, tenant {TenantId}",
                record.Source, record.EventType, record.TenantId);
        }
    }

    /// <summary>
    /// Cuts to max characters including the ellipsis. With max 1024, a 1100-character summary keeps
    /// 1023 characters plus the ellipsis. Null and empty values pass through unchanged.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : string.Concat(s.AsSpan(0, max - 1), "…");
}
