using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Heartbeat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// Persists <see cref="SilentEventRecord"/>s to <c>silent_event</c>.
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
    /// truncation and the JSON columns below.
    /// </summary>
    public async Task WriteAsync(SilentEventRecord @record, CancellationToken ct = default)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            db.Set<ValraVan.Framework.Persistence.SilentEvent>().Add(new ValraVan.Framework.Persistence.SilentEvent
            {
                RecordedAtUtc = record.OccurredAtUtc,
                TenantId = record.TenantId,
                WorkspaceId = record.WorkspaceId,
                ProjectId = record.ProjectId,
                SessionKey = record.SessionKey,
                Code = record.Code,
                SignalId = record.SignalId,
                SourceEntityPath = record.SourceEntityPath,
                RootSignalId = record.RootSignalId,
                RootSourceEntityPath = record.RootSourceEntityPath,
                CompositeId = record.CompositeId,
                MemberSignalIds = record.MemberSignalIds is { Count: > 0 }
                    ? System.Text.Json.JsonSerializer.Serialize(record.MemberSignalIds)
                    : null,
                AttemptNumber = record.AttemptNumber,
                RetryReason = Truncate(record.RetryReason, 1000),
                RetryRequested = record.RetryRequested,
                CountsTowardParkThresholds = record.CountsTowardParkThresholds,
                SyntheticId = record.SyntheticId,
                Reason = Truncate(record.Reason, 2000),
                Signal = record.Signal,
                SignalType = record.SignalType,
                Subject = Truncate(record.Subject, 500),
                SourcePayloadJson = System.Text.Json.JsonSerializer.Serialize(record.SourcePayload is { Count: > 0 }
                    ? new Dictionary<string, object?>(record.SourcePayload)
                    {
                        ["threadUrl"] = record.ThreadUrl,
                        ["carriedSignalIds"] = record.CarriedSignalIds,
                    }
                    : new Dictionary<string, object?>
                    {
                        ["threadUrl"] = record.ThreadUrl,
                        ["carriedSignalIds"] = record.CarriedSignalIds,
                    }),
                RecordJson = System.Text.Json.JsonSerializer.Serialize(record),
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Silent-event write failed for {Code}, signal {SignalId}, project {ProjectId}",
                record.Code, record.SignalId ?? "—", record.ProjectId ?? "—");
        }
    }

    /// <summary>
    /// Cuts to max characters including the ellipsis. With max 500, a 600-character subject keeps
    /// 499 characters plus the ellipsis. Null and empty values pass through unchanged.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : string.Concat(s.AsSpan(0, max - 1), "…");
}
