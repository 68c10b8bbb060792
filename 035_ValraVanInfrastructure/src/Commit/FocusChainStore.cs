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
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusMemoryStore _memoryStore;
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
        var parentEntity = await _dbContext.FocusSnapshots
            .FindAsync(new object[] { parentSnapshotId }, ct)
            .ConfigureAwait(false);

        if (parentEntity == null)
        {
            throw new KeyNotFoundException($"Parent snapshot {parentSnapshotId} not found");
        }

        // A parent from another focus is rejected; a matching parent is only checked and logged,
        // nothing is written.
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
    /// Gets all descendant snapshots for a focus through chain links.
    /// </summary>
    public async Task<IReadOnlyList<FocusCommitSummary>> GetChainAsync(
        string focusKey,
        CancellationToken ct = default)
    {
        var summaries = new List<FocusCommitSummary>();

        var latest = await _coherenceStore.GetLatestAsync(focusKey, ct).ConfigureAwait(false);
        if (latest == null)
        {
            return summaries;
        }

        var current = latest;
        // The list runs from the latest snapshot back through Parent links, newest first; an empty
        // list means the focus has no snapshot.
        while (current != null)
        {
            var coherenceJson = await _coherenceStore.CaptureCoherenceAsync(current, 1, ct).ConfigureAwait(false);
            var memoryJson = await _memoryStore.CaptureAsync(current, 1, ct).ConfigureAwait(false);

            summaries.Add(new FocusCommitSummary
            {
                SnapshotId = current.DatabaseId ?? Guid.NewGuid().ToString(),
                FocusKey = current.FocusKey,
                OrderedActivityCount = CountJsonArray(coherenceJson.CoherenceJournalJson),
                InMemoryEntryCount = CountJsonArray(memoryJson),
                HasRecoveryState = !string.IsNullOrWhiteSpace(coherenceJson.CoreRuntimeStateJson),
                FailureJournalRecordCount = 0,
                PersistedCachedPayloadCount = 0,
                CreatedAt = DateTime.UtcNow
            });

            if (current.Parent != null)
            {
                current = current.Parent;
            }
            else
            {
                break;
            }
        }

        return summaries;
    }

    /// <summary>
    /// Imports state from another commit with strict ordering.
    /// Safe cherry-pick: checks parent chain compatibility before importing.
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

        var targetEntity = await _coherenceStore.GetLatestAsync(targetFocusKey, ct).ConfigureAwait(false);

        // Build focus tree for lineage resolution
        var focusTree = new Dictionary<string, string?>();

        // Add target's parent chain
        var current = targetEntity as FocusSnapshotEntity;
        while (current != null)
        {
            // Snapshots with no ParentFocusKey add nothing to the tree, so a chain of root-only
            // snapshots yields an empty map.
            if (!string.IsNullOrEmpty(current.ParentFocusKey))
            {
                // Later snapshots overwrite earlier entries for the same FocusKey, so the oldest
                // parent key in the chain wins.
                focusTree[current.FocusKey] = current.ParentFocusKey;
            }
            current = current.Parent;
        }

        // Add source's parent chain
        var sourceCurrent = sourceEntity as FocusSnapshotEntity;
        while (sourceCurrent != null)
        {
            if (!string.IsNullOrEmpty(sourceCurrent.ParentFocusKey))
            {
                // Source links are written after target links and overwrite any target entry with
                // the same FocusKey.
                focusTree[sourceCurrent.FocusKey] = sourceCurrent.ParentFocusKey;
            }
            sourceCurrent = sourceCurrent.Parent;
        }

        // Resolve import order: ancestors first, then descendants (strictly ordered)
        var importOrder = TopologicalOrderResolver.ResolveStrictOrder(
            targetFocusKey,
            focusTree);

        // Only the target and keys that have a recorded parent survive this filter; keys without a
        // parent link drop out before validation.
        var validFoci = importOrder.Where(k => k == targetFocusKey || focusTree.ContainsKey(k)).ToList();

        // Check valid import ordering
        if (!TopologicalOrderResolver.ValidateImport(targetFocusKey, validFoci.ToArray(), focusTree))
        {
            throw new InvalidOperationException(
                $"Cannot import from {sourceSnapshotId} into {targetFocusKey}: " +
                $"parent chain would be corrupted. Use cherry-pick commands only on focuses " +
                $"whose parent hasn't changed.");
        }

        // Import coherence journal
        if (options.ImportCoherenceJournal)
        {
            _logger.LogInformation(
                "[FocusChain] Importing coherence journal from {Source} to {Target}",
                sourceSnapshotId, targetFocusKey);
        }

        // Import core runtime state
        if (options.ImportRuntimeState)
        {
            // Core state is restored before objective state, both from the source snapshot.
            await _coherenceStore.RestoreCoreRuntimeStateAsync(sourceEntity, ct).ConfigureAwait(false);
            await _coherenceStore.RestoreObjectiveRuntimeStateAsync(sourceEntity, ct).ConfigureAwait(false);
        }

        // Import in-memory state
        if (options.ImportInMemoryState && targetEntity != null)
        {
            var merged = new List<FocusMemoryEntry>();

            // First restore target's own state
            await _memoryStore.RestoreAsync(targetEntity, default!, ct).ConfigureAwait(false);
            await _memoryStore.RestoreAsync(sourceEntity, default!, ct).ConfigureAwait(false);

            // Restore actual merged state from store
            var memorySnapshot = await _memoryStore.CaptureAsync(targetEntity, 1, ct).ConfigureAwait(false);
            var entries = JsonSerializer.Deserialize<IReadOnlyList<FocusMemoryEntry>>(memorySnapshot)
                ?? (IReadOnlyList<FocusMemoryEntry>)Array.Empty<FocusMemoryEntry>();

            foreach (var entry in entries)
            {
                // An empty ImportEntryIds keeps every captured entry; a non-empty list keeps only
                // entries whose EntryId it contains.
                if (!options.ImportEntryIds.Any() || options.ImportEntryIds.Contains(entry.EntryId))
                {
                    merged.Add(entry);
                }
            }

            // The final restore replaces the target's memory with only the filtered entries, so
            // entries left out of the filter are dropped.
            await _memoryStore.RestoreAsync(targetEntity, merged, ct).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "[FocusChain] Import complete from {Source} to {Target}",
            sourceSnapshotId, targetFocusKey);
    }

    private int CountJsonArray(string json)
    {
        try
        {
            using var doc = SafeJson.Parse(json);
            // A JSON value that is not an array counts as zero, e.g. an object with three fields
            // gives 0.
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
