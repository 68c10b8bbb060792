using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ValraVan.Inbox.Contracts;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// The insert half of the producer: presentation, the idempotent insert and the emitted event.
/// </summary>
public sealed partial class PostgresInboxProducer
{
    private const int MaxTitleLen = 500;
    private const int MaxSummaryLen = 2000;
    private const int MaxContentJsonLen = 1_048_576;

    /// <summary>
    /// Inserts the row. A repeat of the same (tenant, source, source id) is folded into the row
    /// already stored: its occurrence count goes up and its id is returned.
    /// </summary>
    private async Task<Guid> InsertWithCoalesceAsync(InboxItemEntity entity, bool approverRow, CancellationToken ct)
    {
        // The targets are read back from ContentJson after InsertAsync has written the envelope,
        // so this column and the embedded array hold the same list. ContentJson that is not valid
        // JSON throws here, before any row is added.
        if (approverRow)
            entity.ApproverTargets = ReadApproverTargets(entity.ContentJson);
        (entity.PresentedJson, entity.PresenterVersion) =
            InboxPresentation.Render(entity.ContentType, entity.ContentJson, entity.Tags);

        // The context is disposed before publishing, so the event is sent only after SaveChanges
        // has committed the row.
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            db.InboxItems.Add(entity);
            try
            {
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            catch (DbUpdateException ex) when (entity.SourceId is not null && IsUniqueViolation(ex))
            {
                // Only rows with a SourceId are folded. A unique violation on a row without one
                // propagates. A folded repeat publishes no event.
                return await CoalesceAsync(entity, ct).ConfigureAwait(false);
            }
        }

        await PublishEmittedAsync(entity, ct).ConfigureAwait(false);
        return entity.Id;
    }

    private async Task<Guid> CoalesceAsync(InboxItemEntity entity, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var existing = db.InboxItems.Where(e =>
            e.TenantId == entity.TenantId && e.Source == entity.Source && e.SourceId == entity.SourceId);
        // FirstAsync throws if no row matches tenant, source and source id, even though the insert
        // reported a conflict.
        var id = await existing.Select(e => e.Id).FirstAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // The increment is computed by the UPDATE itself, not from a value read here, so two
        // repeats folding at once both count.
        await existing.ExecuteUpdateAsync(s => s
            .SetProperty(e => e.OccurrenceCount, e => e.OccurrenceCount + 1)
            .SetProperty(e => e.UpdatedAt, now), ct).ConfigureAwait(false);
        _logger.LogDebug("Inbox item {Source}/{SourceId} repeated; folded into {Id}", entity.Source, entity.SourceId, id);
        return id;
    }

    /// <summary>The ApproverTargets array of the stored content envelope; empty when absent.</summary>
    private static string[] ReadApproverTargets(string? contentJson)
    {
        if (string.IsNullOrWhiteSpace(contentJson)) return Array.Empty<string>();
        using var doc = JsonDocument.Parse(contentJson);
        // The property name is matched without case. Only the first array-valued match is used,
        // and non-string elements are dropped.
        foreach (var p in doc.RootElement.EnumerateObject())
            if (string.Equals(p.Name, "ApproverTargets", StringComparison.OrdinalIgnoreCase)
                && p.Value.ValueKind == JsonValueKind.Array)
                return p.Value.EnumerateArray().Select(t => t.GetString()).OfType<string>().ToArray();
        return Array.Empty<string>();
    }

    // Best effort: a failed publish must not undo the persisted row.
    private async Task PublishEmittedAsync(InboxItemEntity e, CancellationToken ct)
    {
        // With no publisher registered, the row is still returned but no event is sent.
        if (_publisher is null) return;
        try
        {
            await _publisher.PublishAsync(new InboxItemEmitted
            {
                ItemId = e.Id, TenantId = e.TenantId, UserId = e.UserId,
                Source = e.Source, ContentType = e.ContentType,
                Title = e.Title, Summary = e.Summary, Priority = e.Priority,
                CorrelationId = e.CorrelationId,
                SuggestedAction = e.SuggestedAction, SuggestedOperation = e.SuggestedOperation,
                AggregateKey = e.AggregateKey, ParentItemId = e.ParentItemId,
                EmittedAtUtc = e.CreatedAt
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish InboxItemEmitted for {Id} (best-effort)", e.Id);
        }
    }
}
