/*
 * Stores dead-lettered messages through an EF Core context, converting between the storage
 * abstraction's message type and a database entity. Writes map with ToEntity and save right away.
 * Reads filter, sort newest first, cap at a limit and map back with ToMessage, which rebuilds
 * metadata from a JSON column. Retry and resolve find a row by primary key, stamp a status and a
 * UTC time, and do nothing when the id is unknown. Cleanup and statistics run set-based queries in
 * the database.
 */
namespace ValraVan.Storage.EfCore;

using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

/// <summary>
/// EF Core implementation of dead letter queue storage.
/// </summary>
public class EfCoreDeadLetterStore : IDeadLetterStore
{
    /// <summary>
    /// Every method shares this one context, and its change tracker keeps what was added or loaded
    /// here, so calls on one instance must not overlap.
    /// </summary>
    private readonly ValraVanDbContext _context;

    public EfCoreDeadLetterStore(ValraVanDbContext context)
    {
        _context = context;
    }

    /// <inheritdoc />
    public async Task AddAsync(DeadLetterMessage message, CancellationToken cancellationToken = default)
    {
        var entity = ToEntity(message);
        await _context.DeadLetterMessages.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        // Saving here also commits any other pending changes already tracked by the shared
        // context.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AddBatchAsync(IEnumerable<DeadLetterMessage> messages, CancellationToken cancellationToken = default)
    {
        // The projection is lazy, so AddRangeAsync maps each message as it enumerates; an empty
        // sequence adds nothing.
        var entities = messages.Select(ToEntity);
        await _context.DeadLetterMessages.AddRangeAsync(entities, cancellationToken).ConfigureAwait(false);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DeadLetterMessage>> GetMessagesAsync(
        int limit = 100,
        DeadLetterReason? reason = null,
        CancellationToken cancellationToken = default)
    {
        var query = _context.DeadLetterMessages
            .Where(m => m.Resolution == DeadLetterResolution.Pending);  // Only unresolved messages

        if (reason.HasValue)
        {
            // Applied on top of the pending filter, so only unresolved messages with this reason
            // remain.
            query = query.Where(m => m.Reason == reason.Value);  // Filter by reason when specified
        }

        // Newest first, then capped: with 250 pending rows and a limit of 100, the 100 most
        // recently dead-lettered come back.
        var entities = await query
            .OrderByDescending(m => m.DeadLetteredAt)
            .Take(limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The mapping is lazy over the loaded list, so each enumeration by the caller deserializes
        // metadata again.
        return entities.Select(ToMessage);
    }

    /// <inheritdoc />
    public async Task RetryAsync(string messageId, CancellationToken cancellationToken = default)
    {
        // FindAsync returns an already tracked entity without a database round trip when it has
        // one.
        var entity = await _context
            .DeadLetterMessages
            .FindAsync([messageId], cancellationToken)
            .ConfigureAwait(false);

        // An unknown id is ignored without error.
        if (entity == null) return;

        // Only the status fields change; the stored message itself is not sent anywhere by this
        // method.
        entity.Resolution = DeadLetterResolution.Retried;
        entity.ResolutionNotes = "Retried by user";
        entity.ResolvedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task MarkAsResolvedAsync(string messageId, string resolution, CancellationToken cancellationToken = default)
    {
        var entity = await _context
            .DeadLetterMessages
            .FindAsync([messageId], cancellationToken)
            .ConfigureAwait(false);

        if (entity == null) return;

        entity.Resolution = DeadLetterResolution.Resolved;
        // The caller's text becomes the notes, while the status is always Resolved.
        entity.ResolutionNotes = resolution;
        entity.ResolvedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CleanupResolvedAsync(TimeSpan olderThan, CancellationToken cancellationToken = default)
    {
        // With olderThan of 7 days, rows resolved more than 7 days before now fall before the
        // cutoff.
        var cutoff = DateTime.UtcNow.Subtract(olderThan);

        // Pending rows are kept whatever their age; the delete runs in the database and bypasses
        // the change tracker.
        await _context.DeadLetterMessages
            .Where(m => m.Resolution != DeadLetterResolution.Pending && m.ResolvedAt < cutoff)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<DeadLetterStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // One row comes back per status present in the table.
        var allCounts = await _context.DeadLetterMessages
            .GroupBy(m => m.Resolution)
            .Select(g => new { Resolution = g.Key, Count = g.LongCount() })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Reason counts cover only pending messages.
        var reasonCounts = await _context.DeadLetterMessages
            .Where(m => m.Resolution == DeadLetterResolution.Pending)
            .GroupBy(m => m.Reason)
            .Select(g => new { Reason = g.Key, Count = g.LongCount() })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The nullable cast makes an empty result null instead of a default date.
        var oldestUnresolved = await _context.DeadLetterMessages
            .Where(m => m.Resolution == DeadLetterResolution.Pending)
            .OrderBy(m => m.DeadLetteredAt)
            .Select(m => (DateTime?)m.DeadLetteredAt)
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        // A status missing from the grouping counts as zero: with 3 pending and 2 resolved rows,
        // Unresolved is 3, Resolved 2, Retried and Discarded 0, and Total 5, the sum over every
        // group.
        return new DeadLetterStatistics
        {
            UnresolvedCount = allCounts.FirstOrDefault(s => s.Resolution == DeadLetterResolution.Pending)?.Count ?? 0,
            RetriedCount = allCounts.FirstOrDefault(s => s.Resolution == DeadLetterResolution.Retried)?.Count ?? 0,
            ResolvedCount = allCounts.FirstOrDefault(s => s.Resolution == DeadLetterResolution.Resolved)?.Count ?? 0,
            DiscardedCount = allCounts.FirstOrDefault(s => s.Resolution == DeadLetterResolution.Discarded)?.Count ?? 0,
            TotalCount = allCounts.Sum(s => s.Count),
            CountsByReason = reasonCounts.ToDictionary(s => s.Reason, s => s.Count),
            OldestUnresolvedAt = oldestUnresolved
        };
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DeadLetterMessage>> SearchAsync(
        string? messageType = null,
        DeadLetterReason? reason = null,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Unlike GetMessagesAsync, search covers every resolution status.
        var query = _context
            .DeadLetterMessages
            .AsQueryable();

        // An empty type string means no type filter.
        if (!string.IsNullOrEmpty(messageType))
            query = query.Where(m => m.MessageType == messageType);

        if (reason.HasValue)
            query = query.Where(m => m.Reason == reason.Value);

        // Both date bounds are inclusive.
        if (from.HasValue)
            query = query.Where(m => m.DeadLetteredAt >= from.Value);

        if (until.HasValue)
            query = query.Where(m => m.DeadLetteredAt <= until.Value);

        var entities = await query
            .OrderByDescending(m => m.DeadLetteredAt)
            .Take(limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return entities.Select(ToMessage);
    }

    private static DeadLetterMessageEntity ToEntity(DeadLetterMessage message)
    {
        // Empty metadata is stored as a null column rather than an empty JSON object.
        return new DeadLetterMessageEntity
        {
            Id = message.Id,
            OriginalMessageId = message.OriginalMessageId,
            MessageData = message.MessageData,
            MessageType = message.MessageType,
            Source = message.Source,
            Reason = message.Reason,
            TotalAttempts = message.TotalAttempts,
            LastError = message.LastError,
            ExceptionDetails = message.ExceptionDetails,
            DeadLetteredAt = message.DeadLetteredAt,
            OriginalTimestamp = message.OriginalTimestamp,
            Resolution = message.Resolution,
            ResolutionNotes = message.ResolutionNotes,
            ResolvedAt = message.ResolvedAt,
            CorrelationId = message.CorrelationId,
            MetadataJson = message.Metadata.Any()
                ? JsonSerializer.Serialize(message.Metadata)
                : null
        };
    }

    private static DeadLetterMessage ToMessage(DeadLetterMessageEntity entity)
    {
        // Missing JSON gives an empty dictionary; deserializing into object values yields
        // JsonElement instances, not the original runtime types.
        var metadata = !string.IsNullOrEmpty(entity.MetadataJson)
            ? JsonSerializer.Deserialize<Dictionary<string, object>>(entity.MetadataJson) ?? []
            : [];

        return new DeadLetterMessage
        {
            Id = entity.Id,
            OriginalMessageId = entity.OriginalMessageId,
            MessageData = entity.MessageData,
            MessageType = entity.MessageType,
            Source = entity.Source,
            Reason = entity.Reason,
            TotalAttempts = entity.TotalAttempts,
            LastError = entity.LastError ?? string.Empty,
            ExceptionDetails = entity.ExceptionDetails,
            DeadLetteredAt = entity.DeadLetteredAt,
            OriginalTimestamp = entity.OriginalTimestamp,
            Resolution = entity.Resolution,
            ResolutionNotes = entity.ResolutionNotes,
            ResolvedAt = entity.ResolvedAt,
            CorrelationId = entity.CorrelationId,
            Metadata = metadata
        };
    }
}
