/*
 * Commits a working focus from the focus stores into a durable Postgres snapshot, then marks the
 * focus committed, can purge its cache, and announces the commit in real time. CommitAsync reads
 * the focus JSON, memories, audit entries and cache entries, builds one FocusSnapshotEntity and
 * saves it before touching any store again. After the save, failures other than cancellation are
 * only logged, and the snapshot stays. GetSnapshotAsync returns the newest snapshot for one key.
 * ListCommittedAsync summarises the newest snapshots across all keys and counts memories by
 * parsing the stored JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Commit;

/// <summary>
/// Coordinates commit of a focus to long-term memory (Postgres).
///
/// Flow:
/// 1. Read current focus JSON from Redis
/// 2. Read all memories from Redis session store
/// 3. Read experience IDs from focus state
/// 4. Create snapshot in Postgres
/// 5. Update Redis focus status to "committed"
/// 6. Publish commit event to realtime channel
///
/// If crash happens after Postgres write but before Redis update,
/// the focus stays "active" in Redis.
/// </summary>
public class FocusCommitCoordinator : IFocusCommitCoordinator
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusMemoryStore _memoryStore;
    private readonly IFocusCacheStore _cacheStore;
    private readonly IFocusAuditStore _auditStore;
    /// <summary>
    /// Used for one "focus_committed" event per successful save; a failed send is logged and does
    /// not change the result.
    /// </summary>
    private readonly Dispatch.IO.IGateway<FocusRealtimeEvent> _realtimeGateway;
    /// <summary>
    /// CommitAsync adds and saves snapshot rows here, and both read methods query the same
    /// FocusSnapshots set.
    /// </summary>
    private readonly ValraVanDbContext _dbContext;
    private readonly ILogger<FocusCommitCoordinator> _logger;
    /// <summary>
    /// Checked before any store read, so a default key never touches the stores or the database.
    /// </summary>
    private readonly ValraVan.Application.Abstractions.Focus.IDefaultFocusPolicy _defaultFocusPolicy;

    public FocusCommitCoordinator(
        IFocusCoherenceStore coherenceStore,
        IFocusMemoryStore memoryStore,
        IFocusCacheStore cacheStore,
        IFocusAuditStore auditStore,
        Dispatch.IO.IGateway<FocusRealtimeEvent> realtimeGateway,
        ValraVanDbContext dbContext,
        ILogger<FocusCommitCoordinator> logger,
        ValraVan.Application.Abstractions.Focus.IDefaultFocusPolicy defaultFocusPolicy)
    {
        _coherenceStore = coherenceStore;
        _memoryStore = memoryStore;
        _cacheStore = cacheStore;
        _auditStore = auditStore;
        _realtimeGateway = realtimeGateway;
        _dbContext = dbContext;
        _logger = logger;
        _defaultFocusPolicy = defaultFocusPolicy;
    }

    /// <summary>
    /// Skips, a missing focus and an already committed focus come back as failed results rather
    /// than exceptions. The save happens before the focus JSON is rewritten, so a crash between
    /// them leaves CommittedAt unset and a later call writes a second snapshot with a new id.
    /// </summary>
    public async Task<FocusCommitResult> CommitAsync(
        string focusKey,
        FocusCommitRequest request,
        CancellationToken ct = default)
    {
        // Default-focus snapshot guard: the "default" focus is the shared
        // working context that accumulates across normal usage, so it is never snapshotted.
        if (_defaultFocusPolicy.IsDefault(focusKey))
        {
            // All counts are zero because nothing has been read yet.
            return new FocusCommitResult(
                Success: false,
                SnapshotId: null,
                MemoriesPreserved: 0,
                ExperiencesLanded: 0,
                CachePurged: 0,
                Error: $"Skipped: '{focusKey}' is the default focus (snapshot disabled per Phase-0 policy).");
        }

        // 1. Read focus from Redis
        var focusJson = await _coherenceStore.GetFocusJsonAsync(focusKey, ct).ConfigureAwait(false);
        // Null and empty JSON are both treated as a missing focus.
        if (string.IsNullOrEmpty(focusJson))
        {
            return new FocusCommitResult(false, null, 0, 0, 0,
                $"Focus '{focusKey}' not found");
        }

        var focus = JsonSerializer.Deserialize<ValraVan.Application.Abstractions.Models.FocusData>(focusJson, ValraVan.SharedKernel.SafeJson.CamelCase);
        // Only a set CommittedAt blocks a commit; the Status string is not checked here.
        if (focus?.CommittedAt != null)
        {
            return new FocusCommitResult(false, null, 0, 0, 0,
                $"Focus '{focusKey}' is already committed");
        }

        // 2. Read all memories from Redis
        var memories = await _memoryStore.GetAllAsync(focusKey, ct).ConfigureAwait(false);

        // 3. Read audit log
        var auditEntries = await _auditStore.GetEntriesAsync(focusKey, 10000, ct).ConfigureAwait(false);

        // 4. Read cache stats (before purge, for logging)
        var cacheEntries = await _cacheStore.GetAllAsync(focusKey, ct).ConfigureAwait(false);

        // 5. Extract experience IDs from items
        var experienceIds = focus?.Items
            ?.Where(i => i.Type == "experience" && !string.IsNullOrEmpty(i.DatabaseId))
            .Select(i => i.DatabaseId!)
            .ToList() ?? [];

        // 6. Create snapshot in Postgres
        var snapshotId = Guid.NewGuid().ToString("N");
        // FocusDataJson keeps the focus JSON exactly as read, not the re-serialised copy. The
        // audit log holds at most the 10000 entries requested above. For items [note, experience
        // with id "e1", experience without id], ExperienceIds is ["e1"]. TasksJson is null when
        // there is no task list, and MetadataJson is always null from this path.
        var snapshot = new FocusSnapshotEntity
        {
            SnapshotId = snapshotId,
            FocusKey = focusKey,
            CommittedAt = DateTime.UtcNow,
            CommittedBy = request.CommittedBy,
            Summary = request.Summary,
            ParentSnapshotId = focus?.ParentSnapshotId,
            FocusDataJson = focusJson,
            MemoriesJson = JsonSerializer.Serialize(memories, ValraVan.SharedKernel.SafeJson.CamelCase),
            ExperienceIds = experienceIds.ToArray(),
            AuditLogJson = JsonSerializer.Serialize(auditEntries, ValraVan.SharedKernel.SafeJson.CamelCase),
            TasksJson = focus?.TaskList is not null
                ? JsonSerializer.Serialize(focus.TaskList, ValraVan.SharedKernel.SafeJson.CamelCase)
                : null,
            MetadataJson = null
        };

        _dbContext.FocusSnapshots.Add(snapshot);
        // If this save throws, the focus stores are unchanged and the exception reaches the
        // caller.
        await _dbContext.SaveChangesAsync(ct).ConfigureAwait(false);

        // 7. Update Redis focus status to "committed"
        focus!.Status = "committed";
        // Reuses the snapshot's timestamp so the focus state and the row record the same commit
        // time.
        focus.CommittedAt = snapshot.CommittedAt;
        focus.CommittedBy = request.CommittedBy;
        focus.SnapshotId = snapshotId;
        var updatedJson = JsonSerializer.Serialize(focus, ValraVan.SharedKernel.SafeJson.CamelCase);
        try
        {
            // The snapshot already exists here, so a failure is only logged and the method still
            // reports success.
            await _coherenceStore.SetFocusJsonAsync(focusKey, updatedJson, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to update Redis after Postgres commit for focus {FocusKey} snapshot {SnapshotId}. Snapshot is saved but focus status may be stale in Redis.",
                focusKey, snapshotId);
        }

        // 8. Purge cache if requested
        var cachePurged = cacheEntries.Count;
        // cachePurged is the count read before the commit. It is reported even when
        // PurgeWorkingData is false or the purge fails, e.g. 12 cache entries and no purge still
        // yields 12.
        if (request.PurgeWorkingData)
        {
            try
            {
                await _cacheStore.PurgeAsync(focusKey, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to purge cache after commit for focus {FocusKey}", focusKey);
            }
        }

        // 9. Publish realtime event
        try
        {
            // The event carries only the event name and focus key; consumers must fetch details
            // themselves.
            await _realtimeGateway.RouteAsync(
                new FocusRealtimeEvent("focus_committed", focusKey), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish realtime event after commit for focus {FocusKey}", focusKey);
        }

        _logger.LogInformation(
            "Focus {FocusKey} committed as snapshot {SnapshotId}: {MemoryCount} memories, {ExperienceCount} experiences, {CachePurged} cache entries purged",
            focusKey, snapshotId, memories.Count, experienceIds.Count, cachePurged);

        // Success is true once the Postgres save succeeds, even if the store update, purge or
        // publish failed.
        return new FocusCommitResult(true, snapshotId, memories.Count, experienceIds.Count, cachePurged, null);
    }

    /// <summary>
    /// Returns the snapshot with the latest CommittedAt for this key, or null if there is none. A
    /// null Summary or TasksJson becomes an empty string. Metadata is parsed with default
    /// serializer options, and null metadata or JSON "null" gives an empty dictionary.
    /// </summary>
    public async Task<FocusCommitSnapshot?> GetSnapshotAsync(string focusKey, CancellationToken ct = default)
    {
        var entity = await _dbContext.FocusSnapshots
            .Where(s => s.FocusKey == focusKey)
            .OrderByDescending(s => s.CommittedAt)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        if (entity == null)
            return null;

        return new FocusCommitSnapshot(
            SnapshotId: entity.SnapshotId,
            FocusKey: entity.FocusKey,
            CommittedAt: entity.CommittedAt,
            CommittedBy: entity.CommittedBy,
            Summary: entity.Summary ?? string.Empty,
            FocusDataJson: entity.FocusDataJson,
            MemoriesJson: entity.MemoriesJson,
            ExperienceIds: entity.ExperienceIds,
            AuditLogJson: entity.AuditLogJson,
            TasksJson: entity.TasksJson ?? string.Empty,
            Metadata: entity.MetadataJson is null
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(entity.MetadataJson) ?? new Dictionary<string, object?>()
        );
    }

    /// <summary>
    /// Take(count) is applied in the query, so at most count rows are loaded, newest first, across
    /// every focus key.
    /// </summary>
    public async Task<IReadOnlyList<FocusCommitSummary>> ListCommittedAsync(
        int count = 50,
        CancellationToken ct = default)
    {
        var snapshots = await _dbContext.FocusSnapshots
            .OrderByDescending(s => s.CommittedAt)
            .Take(count)
            .ToListAsync(ct).ConfigureAwait(false);

        // MemoryCount is found by parsing each row's MemoriesJson, while ExperienceCount is just
        // the stored array length.
        return snapshots.Select(s => new FocusCommitSummary(
            SnapshotId: s.SnapshotId,
            FocusKey: s.FocusKey,
            CommittedAt: s.CommittedAt,
            CommittedBy: s.CommittedBy,
            Summary: s.Summary ?? string.Empty,
            MemoryCount: CountJsonArray(s.MemoriesJson),
            ExperienceCount: s.ExperienceIds.Length
        )).ToList();
    }

    /// <summary>
    /// Returns the element count when the root is an array and 0 otherwise. For example, "[{},{}]"
    /// gives 2 and "{}" gives 0.
    /// </summary>
    private int CountJsonArray(string json)
    {
        try
        {
            using var doc = ValraVan.SharedKernel.SafeJson.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to count JSON array elements");
            // A parse failure counts as zero memories, so one bad row does not fail the whole
            // listing.
            return 0;
        }
    }
}
