using ValraVan.Storage.EfCore;
using ValraVan.Inbox.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Renders inbox views out-of-band. Anything stored at an out-of-date presenter version
/// is brought to the current version of its content type's presenter without re-running
/// ingestion.
/// </summary>
public sealed class InboxPresenterMigrationService(
    IServiceScopeFactory scopes,
    ILogger<InboxPresenterMigrationService> logger) : BackgroundService
{
    private const int BatchSize = 200;

    // A stored view lags a presenter edit by at most one pass.
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Runs full batches back to back until one comes back short, then waits for the
                // next pass.
                while (await MigrateBatchAsync(stoppingToken).ConfigureAwait(false))
                {
                }

                // Runs only after migration finishes without throwing. A failed batch skips the
                // report for that pass.
                await ReportSourcedButGenericAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // A bad row must not end the loop — the next pass retries all of it.
                logger.LogWarning(ex, "Re-rendering inbox views failed; stored views are unchanged.");
            }

            // Cancellation during the delay propagates out of ExecuteAsync and is not caught here.
            await Task.Delay(Idle, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Brings up to one batch of stale rows to their current version.
    /// Returns whether the batch was full, so the caller can tell there is more to do.
    /// </summary>
    public async Task<bool> MigrateBatchAsync(CancellationToken ct)
    {
        // A fresh scope is created for each batch, so each DbContext tracks only one batch of
        // entities.
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();

        var stale = await StaleAsync(db, ct).ConfigureAwait(false);
        if (stale.Count == 0)
        {
            return false;
        }

        // The oldest UpdatedAt among the rows whose view was applied; MaxValue when none was.
        var oldest = DateTime.MaxValue;

        foreach (var item in stale)
        {
            // The current presenter version is stamped with the view. That takes the row out of
            // StaleAsync's PresenterVersion filter on the next batch, so the loop moves on.
            (item.PresentedJson, item.PresenterVersion) =
                InboxPresentation.Render(item.ContentType, item.ContentJson, item.Tags);
            // Rows whose content gave no view are stamped but do not move the cursor. oldest
            // stays MaxValue when no row in the batch got a view.
            if (item.PresentedJson is not null && item.UpdatedAt < oldest)
            {
                oldest = item.UpdatedAt;
            }
        }

        // Views are saved before the cursor is rewound. If the save fails, the cursor is left
        // unchanged.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Rewinding the replication cursor to just before the oldest row touched makes
        // the next pull replay those rows, so the re-rendered views are transported.
        await RewindReplicationAsync(db, oldest, ct).ConfigureAwait(false);
        // A batch that comes back short means every content type was drained. If the batch is
        // exactly full, the caller runs another batch. When the last batch happens to hold exactly
        // BatchSize rows, this costs one extra empty query.
        return stale.Count == BatchSize;
    }

    /// <summary>Forces the replication cursor back to cover rows re-rendered out of band.</summary>
    private static async Task RewindReplicationAsync(ValraVanDbContext db, DateTime oldest, CancellationToken ct)
    {
        // MaxValue is the sentinel meaning no row's view was applied in this batch.
        if (oldest == DateTime.MaxValue)
        {
            return;
        }

        // Absent means this node has never pulled, so there is nothing to rewind.
        var cursor = await db.SyncCursors
            .FirstOrDefaultAsync(c => c.Origin == "local:inbox-replication", ct)
            .ConfigureAwait(false);
        if (cursor is null)
        {
            return;
        }

        // Minus one so the cursor sits just before the oldest applied row, and the next pull's
        // replay includes that row. Example: an UpdatedAt of 1,000 ms after the epoch gives an
        // offset of 999. The DateTime is treated as UTC.
        var rewindTo = new DateTimeOffset(oldest, TimeSpan.Zero).ToUnixTimeMilliseconds() - 1;
        // Only moves the cursor backwards. A cursor already at or before rewindTo will replay
        // these rows anyway, so writing it would push it forward and skip rows.
        if (rewindTo >= cursor.Offset)
        {
            return;
        }

        cursor.Offset = rewindTo;
        cursor.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Up to one batch of rows whose presenter version differs from their content type's
    /// current one, taken per content type with the least recently updated rows first.
    /// </summary>
    private static async Task<List<ValraVan.Storage.EfCore.Entities.InboxItemEntity>> StaleAsync(
        ValraVanDbContext db, CancellationToken ct)
    {
        var found = new List<ValraVan.Storage.EfCore.Entities.InboxItemEntity>();

        var contentTypes = await db.InboxItems
            .Select(e => e.ContentType)
            .Distinct()
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var contentType in contentTypes)
        {
            // This is checked before each content type, so a single batch never exceeds BatchSize
            // rows even when it spans several types.
            if (found.Count >= BatchSize)
            {
                break;
            }

            var version = InboxPresenters.VersionFor(contentType);

            // The first types in the distinct list fill the batch first. Later types are reached
            // only after the earlier ones run dry.
            var remaining = BatchSize - found.Count;
            var page = await db.InboxItems
                .Where(e => e.ContentType == contentType && e.PresenterVersion != version)
                .OrderBy(e => e.UpdatedAt)
                .Take(remaining)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            found.AddRange(page);
        }

        return found;
    }

    /// <summary>
    /// Logs content types that have items but no presenter of their own, so those items
    /// are shown with the generic renderer's fields.
    /// </summary>
    private async Task ReportSourcedButGenericAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();

        var groups = await SourcedButGenericAsync(db, ct).ConfigureAwait(false);
        if (groups.Count == 0)
        {
            return;
        }

        foreach (var g in groups)
        {
            logger.LogWarning(
                "Inbox items of type {ContentType} have a real producer ({Source}) but this replica has no presenter for the type, so ingestion fell back to the generic renderer: {Count} item(s) are showing generic fields while carrying typed payload data. Add its PresenterSpec to the presider set on every node that renders HTTP responses (ValraVan.Inbox.Contracts.InboxPresenters/Presenters); items ingested while this was the case on that node render generically until re-ingested or re-rendered there.",
                g.ContentType, g.Source, g.Count);
        }
    }

    /// <summary>
    /// Counts of items whose content type no presenter claims, grouped by content type
    /// and by producer.
    /// </summary>
    private static async Task<IReadOnlyList<(string ContentType, string Source, int Count)>> SourcedButGenericAsync(
        ValraVanDbContext db, CancellationToken ct)
    {
        // Grouped in the database; a type counts as generic when no presenter (direct or family)
        // claims it.
        var rows = (await db.InboxItems
            .GroupBy(e => new { e.ContentType, e.Source })
            .Select(g => new { g.Key.ContentType, g.Key.Source, Count = g.Count() })
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Where(r => InboxPresenters.Find(r.ContentType) is null)
            .OrderByDescending(r => r.Count);

        return rows
            .Select(r => (r.ContentType, r.Source, r.Count))
            .ToList();
    }
}
