using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// The two repair steps: re-parenting demoted heads, then filling missing source URLs.
/// </summary>
public sealed partial class GitHubChildAggregateMigrationService
{
    /// <summary>
    /// Moves up to one batch of top-level GitHub child heads under their repository head,
    /// creating the repository head when the tenant has none. Returns whether any row moved.
    /// </summary>
    private async Task<bool> MigrateBatchAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();

        var candidates = await db.InboxItems
            .Where(e => e.ParentItemId == null && e.AggregateKey != null
                && (e.AggregateKey.StartsWith(DemotedPrefixes[0])
                    || e.AggregateKey.StartsWith(DemotedPrefixes[1])
                    || e.AggregateKey.StartsWith(DemotedPrefixes[2])
                    || e.AggregateKey.StartsWith(DemotedPrefixes[3])))
            .OrderBy(e => e.CreatedAt)
            .Take(BatchSize)
            .ToListAsync(ct).ConfigureAwait(false);

        var heads = new Dictionary<(string TenantId, string Key), InboxItemEntity>(TenantKeyComparer.Instance);
        var moved = 0;
        foreach (var child in candidates)
        {
            var repositoryKey = RepositoryKeyFor(child.AggregateKey!);
            if (repositoryKey is null) continue;

            if (!heads.TryGetValue((child.TenantId, repositoryKey), out var head))
            {
                head = await db.InboxItems.FirstOrDefaultAsync(e => e.TenantId == child.TenantId
                        && e.AggregateKey == repositoryKey && e.ParentItemId == null, ct).ConfigureAwait(false)
                    ?? db.InboxItems.Add(NewRepositoryHead(child, repositoryKey)).Entity;
                heads[(child.TenantId, repositoryKey)] = head;
            }

            child.ParentItemId = head.Id;
            if (child.UpdatedAt > head.UpdatedAt) head.UpdatedAt = child.UpdatedAt;
            moved++;
        }

        if (moved == 0) return false;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Re-parented {Count} GitHub heads onto their repositories", moved);
        return true;
    }

    /// <summary>
    /// Fills SourceUrl from the payload's web URL on GitHub rows that have none, one batch per
    /// call, walking forward by creation time. Returns whether a batch was scanned.
    /// </summary>
    private async Task<bool> BackfillSourceUrlsAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();

        var floor = _backfillFloor ?? DateTime.MinValue;
        var rows = await db.InboxItems
            .Where(e => e.Source == "github" && e.SourceUrl == null && e.CreatedAt > floor)
            .OrderBy(e => e.CreatedAt)
            .Take(BatchSize)
            .ToListAsync(ct).ConfigureAwait(false);
        if (rows.Count == 0) return false;

        foreach (var row in rows)
            row.SourceUrl = HtmlUrl(row.ContentJson);

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Rows without a URL in their payload are passed over from now on.
        _backfillFloor = rows[^1].CreatedAt;
        return true;
    }
}
