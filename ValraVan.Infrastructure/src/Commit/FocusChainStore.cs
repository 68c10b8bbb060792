/*
 * Reads focus snapshots from the database and follows their parent links, which run from a
 * snapshot to its parent. GetChainAsync lists a focus's chain newest first. ImportFromCommitAsync
 * copies one snapshot's memories and experience ids into a target focus. LinkAsync checks that a
 * parent snapshot exists and belongs to the given focus. LatestAsync and ParentOfAsync are the
 * shared steps for walking chains, and each walk stops on a missing parent or on a snapshot seen
 * twice.
 */
using System.Text.Json;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Commit;

/// <summary>
/// Stores focus snapshots with parent chain links.
/// </summary>
public class FocusChainStore : IFocusChainStore
{
    /// <summary>
    /// Holds the serialized focus JSON that the experience import reads, edits and writes back
    /// whole.
    /// </summary>
    private readonly IFocusCoherenceStore _coherenceStore;
    /// <summary>
    /// Receives the memory entries imported from a source snapshot.
    /// </summary>
    private readonly IFocusMemoryStore _memoryStore;
    /// <summary>
    /// Source of every snapshot row read here, both by primary key and by query.
    /// </summary>
    private readonly ValraVanDbContext _dbContext;
    private readonly ILogger<FocusChainStore> _logger;

    public FocusChainStore(
        IFocusCoherenceStore coherenceStore,
        IFocusMemoryStore memoryStore,
        ValraVanDbContext dbContext,
        ILogger<FocusChainStore> logger)
    {
        _coherenceStore = coherenceStore;
        _memoryStore = memoryStore;
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Creates a chain link: the snapshot represents merged state of multiple parent focuses.
    /// </summary>
    public async Task LinkAsync(
        string focusKey,
        string parentSnapshotId,
        CancellationToken ct = default)
    {
        // FindAsync looks the snapshot up by its primary key, so parentSnapshotId must be a
        // snapshot id.
        var parentEntity = await _dbContext.FocusSnapshots
            .FindAsync(new object[] { parentSnapshotId }, ct)
            .ConfigureAwait(false);

        if (parentEntity == null)
        {
            throw new KeyNotFoundException($"Parent snapshot {parentSnapshotId} not found");
        }

        // A snapshot that exists but is filed under a different focus is rejected instead of being
        // treated as missing.
        if (parentEntity.FocusKey != focusKey)
        {
            throw new InvalidOperationException(
                $"Snapshot {parentSnapshotId} belongs to focus '{parentEntity.FocusKey}', not '{focusKey}'");
        }

        _logger.LogInformation(
            "[FocusChain] Linked snapshot {Focus} to parent {Parent}",
            focusKey, parentSnapshotId);
    }

    /// <summary>
    /// Gets the snapshot chain of a focus: its latest snapshot, then each parent in turn, newest first.
    /// </summary>
    public async Task<IReadOnlyList<FocusCommitSummary>> GetChainAsync(
        string focusKey,
        CancellationToken ct = default)
    {
        var summaries = new List<FocusCommitSummary>();

        // The list runs from the latest snapshot back through parent links; an empty list means
        // the focus has no snapshot. A link seen twice ends the walk.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var current = await LatestAsync(focusKey, ct).ConfigureAwait(false);
             current != null && seen.Add(current.SnapshotId);
             current = await ParentOfAsync(current, ct).ConfigureAwait(false))
        {
            // The memory count comes from CountJsonArray, which gives 0 for malformed or non-array
            // JSON, so a bad row still appears in the chain.
            summaries.Add(new FocusCommitSummary(
                current.SnapshotId,
                current.FocusKey,
                current.CommittedAt,
                current.CommittedBy,
                current.Summary ?? string.Empty,
                CountJsonArray(current.MemoriesJson),
                current.ExperienceIds.Length));
        }

        return summaries;
    }

    /// <summary>
    /// Imports state from another commit: its memories into the target focus's memory store and
    /// its experiences as items of the target focus. Checks parent chain compatibility first.
    /// </summary>
    public async Task ImportFromCommitAsync(
        string targetFocusKey,
        string sourceSnapshotId,
        FocusImportOptions options,
        CancellationToken ct = default)
    {
        var sourceEntity = await _dbContext.FocusSnapshots
            .FindAsync(new object[] { sourceSnapshotId }, ct)
            .ConfigureAwait(false);

        if (sourceEntity == null)
        {
            throw new KeyNotFoundException($"Source snapshot {sourceSnapshotId} not found");
        }

        // Focus lineage from both chains: each focus points at the focus of its parent snapshot.
        var focusTree = new Dictionary<string, string?>();
        // Both walks write to the same map, so when the two chains disagree on a focus's parent,
        // the source chain's value wins. A target with no snapshots adds nothing from its side.
        foreach (var start in new[] { await LatestAsync(targetFocusKey, ct).ConfigureAwait(false), sourceEntity })
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var current = start; current != null && seen.Add(current.SnapshotId);
                 current = await ParentOfAsync(current, ct).ConfigureAwait(false))
            {
                var parent = await ParentOfAsync(current, ct).ConfigureAwait(false);
                // Steps between snapshots of the same focus add no entry, so the map records only
                // the points where the chain crosses into another focus.
                if (parent != null && parent.FocusKey != current.FocusKey)
                    focusTree[current.FocusKey] = parent.FocusKey;
            }
        }

        // A lineage that leads from the target back to itself cannot be ordered.
        var visited = new HashSet<string>(StringComparer.Ordinal) { targetFocusKey };
        // For example, with A→B and B→A and target A, B is added, and then A is already visited,
        // so the import throws. Any repeated key throws, so the loop always ends.
        for (var key = targetFocusKey; focusTree.TryGetValue(key, out var up) && up != null; key = up)
        {
            if (!visited.Add(up))
            {
                throw new InvalidOperationException(
                    $"Cannot import from {sourceSnapshotId} into {targetFocusKey}: " +
                    $"parent chain would be corrupted. Use cherry-pick commands only on focuses " +
                    $"whose parent hasn't changed.");
            }
        }

        if (options.ImportMemories)
        {
            // The ids already present are collected first, so the filter below skips both entries
            // the target already has and repeated ids within the source.
            var present = (await _memoryStore.GetAllAsync(targetFocusKey, ct).ConfigureAwait(false))
                .Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            // A JSON null deserializes to null and becomes an empty list. Invalid JSON throws
            // here, before anything is appended.
            var entries = JsonSerializer.Deserialize<List<FocusMemoryEntry>>(sourceEntity.MemoriesJson, SafeJson.CamelCase) ?? [];
            foreach (var entry in entries.Where(e => present.Add(e.Id)))
            {
                await _memoryStore.AppendAsync(targetFocusKey, entry, ct).ConfigureAwait(false);
            }
        }

        if (options.HardLinkExperiences && sourceEntity.ExperienceIds.Length > 0)
        {
            var json = await _coherenceStore.GetFocusJsonAsync(targetFocusKey, ct).ConfigureAwait(false);
            // An empty stored value, or a JSON null, starts a new focus document for the target.
            var focus = (string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<FocusData>(json, SafeJson.CamelCase))
                        ?? new FocusData { FocusKey = targetFocusKey };
            focus.Items ??= [];
            // A null filter imports every experience id. Otherwise only ids in the filter are
            // imported.
            foreach (var id in sourceEntity.ExperienceIds.Where(id => options.ExperienceFilter is null || options.ExperienceFilter.Contains(id)))
            {
                // Items added earlier in this loop count too, so a repeated id in the source adds
                // one item.
                if (focus.Items.Any(i => i.Type == "experience" && i.DatabaseId == id)) continue;
                focus.Items.Add(new FocusItem { Key = id, Type = "experience", DatabaseId = id, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            }
            await _coherenceStore.SetFocusJsonAsync(targetFocusKey, JsonSerializer.Serialize(focus, SafeJson.CamelCase), ct).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "[FocusChain] Import complete from {Source} to {Target}",
            sourceSnapshotId, targetFocusKey);
    }

    /// <summary>
    /// This query is not tracked, unlike the FindAsync lookups, and takes the snapshot with the
    /// greatest CommittedAt.
    /// </summary>
    private Task<FocusSnapshotEntity?> LatestAsync(string focusKey, CancellationToken ct) =>
        _dbContext.FocusSnapshots.AsNoTracking()
            .Where(s => s.FocusKey == focusKey)
            .OrderByDescending(s => s.CommittedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// An empty parent id and a parent id with no matching row both return null, and either one
    /// ends a chain walk.
    /// </summary>
    private async Task<FocusSnapshotEntity?> ParentOfAsync(FocusSnapshotEntity snapshot, CancellationToken ct) =>
        string.IsNullOrEmpty(snapshot.ParentSnapshotId)
            ? null
            : await _dbContext.FocusSnapshots.AsNoTracking()
                .FirstOrDefaultAsync(s => s.SnapshotId == snapshot.ParentSnapshotId, ct).ConfigureAwait(false);

    private int CountJsonArray(string json)
    {
        try
        {
            using var doc = SafeJson.Parse(json);
            // For example, "[1,2,3]" gives 3, while an object or a string gives 0.
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.GetArrayLength()
                : 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to count JSON array elements");
            return 0;
        }
    }
}
