/*
 * Persists workflow suspensions (a paused effect waiting to be resumed) as rows keyed by request
 * id, storing the resume envelope as JSON. SaveAsync inserts or overwrites the row for a request
 * id, GetAsync and DeleteAsync act on a single row, and ListPendingAsync returns every stored row.
 * All reads turn rows back into records through Map, which deserializes the envelope and restores
 * ExpiresAt as UTC. One injected context serves every call on an instance, so the rows SaveAsync
 * finds and edits are tracked by that context.
 */
using System.Text.Json;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <inheritdoc cref="ISuspensionStore"/>
public sealed class PostgresSuspensionStore : ISuspensionStore
{
    /// <summary>
    /// The context is shared by all calls on this store, so changes tracked by one call are part of
    /// the next SaveChangesAsync on it.
    /// </summary>
    private readonly WorkflowDbContext _db;
    private readonly ILogger<PostgresSuspensionStore>? _logger;

    public PostgresSuspensionStore(WorkflowDbContext db, ILogger<PostgresSuspensionStore>? logger = null)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Upsert keyed on RequestId: one row per request, a repeated save replaces its contents rather
    /// than adding a second row.
    /// </summary>
    public async Task SaveAsync(SuspensionRecord record, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        // The envelope is serialized before the lookup, so a serialization failure throws before
        // anything is added or changed.
        var envelopeJson = JsonSerializer.Serialize(record.Envelope, WorkflowSerialization.Options);

        var existing = await _db.Suspensions
            .FirstOrDefaultAsync(r => r.RequestId == record.RequestId, ct)
            .ConfigureAwait(false);

        if (existing is null)
        {
            // CreatedAt is set only here, on first insert.
            _db.Suspensions.Add(new SuspensionRow
            {
                RequestId = record.RequestId,
                WorkflowId = record.WorkflowId,
                TransitionId = record.TransitionId,
                EffectIndex = record.EffectIndex,
                TokenId = record.TokenId.Value,
                EnvelopeJson = envelopeJson,
                CreatedAt = DateTime.UtcNow,
                SagaCorrelationId = record.SagaCorrelationId,
                ExpiresAt = record.ExpiresAt is { } expiresAt ? expiresAt.UtcDateTime : null,
                ChildCaseId = record.ChildCaseId,
            });
        }
        else
        {
            // The tracked row is edited in place; RequestId and CreatedAt keep their original
            // values, and SaveChangesAsync writes only the changed columns.
            existing.WorkflowId = record.WorkflowId;
            existing.TransitionId = record.TransitionId;
            existing.EffectIndex = record.EffectIndex;
            existing.TokenId = record.TokenId.Value;
            existing.EnvelopeJson = envelopeJson;
            existing.SagaCorrelationId = record.SagaCorrelationId;
            // ExpiresAt is stored as a UTC DateTime, so an offset of 10:00 +02:00 is saved as
            // 08:00; Map marks it as UTC when reading it back.
            existing.ExpiresAt = record.ExpiresAt is { } expiresAt2 ? expiresAt2.UtcDateTime : null;
            existing.ChildCaseId = record.ChildCaseId;
        }

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<SuspensionRecord?> GetAsync(string requestId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);

        // AsNoTracking keeps this read-only lookup out of the shared context, so a later SaveAsync
        // does not pick up this row as tracked.
        var row = await _db.Suspensions
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.RequestId == requestId, ct)
            .ConfigureAwait(false);

        return row is not null ? Map(row) : null;
    }

    public async Task DeleteAsync(string requestId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);

        var row = await _db.Suspensions
            .FirstOrDefaultAsync(r => r.RequestId == requestId, ct)
            .ConfigureAwait(false);

        // Deleting a request id that has no row is a silent no-op.
        if (row is null)
            return;

        _db.Suspensions.Remove(row);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SuspensionRecord>> ListPendingAsync(CancellationToken ct = default)
    {
        // No filter is applied: every suspension, expired or not, is loaded into memory at once.
        var rows = await _db.Suspensions
            .AsNoTracking()
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Corrupt/unparseable rows are skipped (not fatal for the sweep) because a
        // thrown exception here propagates through the entire expiry sweep in
        // WorkflowInstanceRunner. The unparseable row stays in the store and is surfaced
        // via logging — operators should treat repeat-skip entries as a data integrity
        // signal. Rows whose JSON fields deserialize but carry invalid domain values
        // still throw (ArgumentException/FormatException) — that path is intentional:
        // value-object validation guards the sweep invariants.
        var results = new List<SuspensionRecord>(rows.Count);
        foreach (var r in rows)
        {
            try
            {
                results.Add(Map(r));
            }
            catch (JsonException ex)
            {
                _logger?.LogError(
                    ex,
                    "PostgresSuspensionStore.ListPendingAsync: process_suspension '{RequestId}' has unparseable envelope_json; skipping row",
                    r.RequestId);
            }
            catch (InvalidOperationException ex)
            {
                // Map throws InvalidOperationException when envelope_json is the JSON literal
                // null, so that case is skipped with the same log entry as malformed JSON.
                _logger?.LogError(
                    ex,
                    "PostgresSuspensionStore.ListPendingAsync: process_suspension '{RequestId}' has unparseable envelope_json; skipping row",
                    r.RequestId);
            }
        }

        return results;
    }

    private static SuspensionRecord Map(SuspensionRow row)
    {
        // Deserialize returns null for the JSON text null rather than throwing, so that case is
        // turned into an exception here.
        var envelope = JsonSerializer.Deserialize<ResumeEnvelope>(row.EnvelopeJson, WorkflowSerialization.Options)
            ?? throw new InvalidOperationException(
                $"process_suspension '{row.RequestId}' has unparseable envelope_json.");

        // ExpiresAt comes back with an unspecified kind; SpecifyKind marks it as UTC before it is
        // wrapped, so the offset is zero.
        return new SuspensionRecord(
            row.RequestId,
            row.WorkflowId,
            row.TransitionId,
            row.EffectIndex,
            new TokenId(row.TokenId),
            envelope,
            row.SagaCorrelationId,
            row.ExpiresAt is { } expiresAt
                ? new DateTimeOffset(DateTime.SpecifyKind(expiresAt, DateTimeKind.Utc))
                : null,
            row.ChildCaseId);
    }
}
