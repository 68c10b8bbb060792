using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Events;
using ValraVan.Domain.Repositories;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Focus;

/// <summary>
/// The default <see cref="IFocusMemoryStore"/> — an aggregate-backed, eventually-consistent
/// replacement for a focus's event-sourced scratchpad, reusing N1's <c>Focus</c> aggregate
/// instead of minting one per focus. It accepts a trade-off: the aggregate's 500-entry cap
/// replaces the runaway event-store replay; eventual consistency replaces
/// transaction-consistency — both correct for this hint-grade data, and neither was something
/// the old store guaranteed.
/// </summary>
/// <remarks>
/// <para>
/// Append/Remove are read-modify-write against the per-focus aggregate, optimistically
/// concurrent-safe across replicas: a <see cref="ConcurrencyException"/> on save re-applies the
/// mutation to a freshly-loaded copy (bounded retries) rather than overwriting another
/// replica's write or surfacing a spurious conflict.
/// </para>
/// <para>
/// Reads serve the aggregate's bounded tail (<c>Recency</c>/<c>All</c>) directly in-memory;
/// only recall of entries that fell past that tail falls back to a genuine replay of the
/// focus's authoritative event stream, because the aggregate only ever holds what was appended
/// since last load — it is a bounded view over an unbounded history, not the history itself.
/// </para>
/// </remarks>
public sealed class AggregateFocusMemoryStore : IFocusMemoryStore
{
    /// <summary>
    /// Four attempts in all: after the fourth ConcurrencyException the exception filter no longer
    /// matches and the conflict propagates to the caller.
    /// </summary>
    private const int MaxWriteRetries = 4;

    private readonly IFocusRepository _focusRepository;
    private readonly IEventStore _eventStore;
    private readonly ILogger<AggregateFocusMemoryStore> _logger;

    public AggregateFocusMemoryStore(
        IFocusRepository focusRepository,
        IEventStore eventStore,
        ILogger<AggregateFocusMemoryStore> logger)
    {
        _focusRepository = focusRepository;
        _eventStore = eventStore;
        _logger = logger;
    }

    public async Task AppendAsync(string focusKey, FocusMemoryEntry entry, CancellationToken ct = default)
    {
        // The metadata dictionary is copied before it reaches the aggregate, so later changes to
        // the caller's entry cannot alter the stored memory.
        await MutateWithRetryAsync(
            focusKey,
            focus => focus.AppendMemory(
                entry.Id,
                entry.Content,
                entry.Category,
                entry.ProducedBy,
                entry.CreatedAt,
                entry.Metadata is null ? null : new Dictionary<string, string>(entry.Metadata)),
            createIfMissing: true,
            producedBy: entry.ProducedBy,
            ct).ConfigureAwait(false);
    }

    public async Task RemoveAsync(string focusKey, string memoryId, CancellationToken ct = default)
    {
        // createIfMissing: false — removing from a focus that doesn't exist is a no-op, not
        // something worth minting an empty aggregate for just to then do nothing to it.
        await MutateWithRetryAsync(
            focusKey,
            focus => focus.RemoveMemory(memoryId),
            createIfMissing: false,
            producedBy: null,
            ct).ConfigureAwait(false);
    }

    public async Task<int> GetCountAsync(string focusKey, CancellationToken ct = default)
    {
        var focus = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
        // A focus that was never created counts as zero memories rather than an error.
        return focus?.MemoryCount ?? 0;
    }

    /// <summary>
    /// Newest-first — matching the <c>IEventStore.GetByTypesFilteredAsync</c> ordering this
    /// replaces, which <c>FocusToolAdapters.FocusMemoryRecency</c> consumes. Served straight
    /// from the aggregate's in-memory tail when it can (<c>count</c> still covered by what's
    /// loaded) — the common case — and only falls back to a full replay when the tail alone
    /// can't cover the request but there's genuinely more lifetime history behind it.
    /// </summary>
    public async Task<IReadOnlyList<FocusMemoryEntry>> GetRecentAsync(
        string focusKey,
        int count = 50,
        CancellationToken ct = default)
    {
        var focus = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Array.Empty<FocusMemoryEntry>();
        }

        // MemoryCount is the lifetime count and Memories is the capped tail. When the two are
        // equal nothing has rolled off, so the tail answers any count. For example, with count 50,
        // a tail of 500 and a lifetime of 800, the first test is enough.
        if (count <= focus.Memories.Count || focus.MemoryCount <= focus.Memories.Count)
        {
            // Either the in-memory tail already covers what was asked for, or the tail holds
            // everything there is (no older history exists to recall) — newest-first directly.
            return focus.Memories
                .Reverse()
                .Take(count)
                .Select(ToEntry)
                .ToList();
        }

        // The tail alone can't cover the request but lifetime memory genuinely is bigger than
        // what the aggregate still holds — recency here still needs event history, not just
        // the capped-view tail.
        var all = await ReadAllFromEventStreamAsync(focusKey, ct).ConfigureAwait(false);
        // The replay is already newest-first, so taking from the front gives the most recent
        // entries.
        return all.Take(count).ToList();
    }

    /// <summary>
    /// Newest-first — same contract as <see cref="GetRecentAsync"/>, over every memory rather
    /// than a capped count.
    /// </summary>
    public async Task<IReadOnlyList<FocusMemoryEntry>> GetAllAsync(string focusKey, CancellationToken ct = default)
    {
        var focus = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
        if (focus is null)
        {
            return Array.Empty<FocusMemoryEntry>();
        }

        // Replay happens only when entries have rolled off the tail. Otherwise the reversed tail
        // is the complete newest-first history.
        if (focus.MemoryCount <= focus.Memories.Count)
        {
            // The aggregate still holds the complete history (nothing has rolled off its tail)
            // — the common case for a focus that hasn't been very actively written to.
            return focus.Memories
                .Reverse()
                .Select(ToEntry)
                .ToList();
        }

        // Genuine full history, past what the aggregate's capped tail still holds.
        return await ReadAllFromEventStreamAsync(focusKey, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the focus's authoritative event stream and reconstructs its live memories
    /// newest-first — the path only taken when a recall genuinely reaches past the
    /// aggregate's bounded in-memory tail.
    /// </summary>
    private async Task<IReadOnlyList<FocusMemoryEntry>> ReadAllFromEventStreamAsync(
        string focusKey,
        CancellationToken ct)
    {
        var events = await _eventStore.GetEventsAsync(focusKey, ct).ConfigureAwait(false);

        // The dictionary keeps the latest content per id, and the list keeps the order in which
        // entries were appended.
        var live = new Dictionary<string, FocusMemoryEntry>();
        var order = new List<string>();
        foreach (var envelope in events)
        {
            switch (envelope.Event)
            {
                case FocusMemoryAppendedEvent append:
                    live[append.EntryId] = new FocusMemoryEntry
                    {
                        Id = append.EntryId,
                        Content = append.Content,
                        Category = append.Category,
                        ProducedBy = append.ProducedBy,
                        CreatedAt = append.CreatedAt,
                        Metadata = append.Metadata is null ? null : new Dictionary<string, string>(append.Metadata)
                    };
                    // A repeated append of the same id moves that id to the newest position
                    // instead of listing it twice.
                    order.Remove(append.EntryId);
                    order.Add(append.EntryId);
                    break;

                case FocusMemoryRemovedEvent removed:
                    // Removing an id that was never appended does nothing to either collection.
                    live.Remove(removed.EntryId);
                    order.Remove(removed.EntryId);
                    break;
            }
        }

        // The stream is read oldest-first, so the order is reversed to give newest-first output
        // like the tail path.
        order.Reverse();
        return order.Select(id => live[id]).ToList();
    }

    private static FocusMemoryEntry ToEntry(FocusMemory m) => new()
    {
        Id = m.Id,
        Content = m.Content,
        Category = m.Category,
        ProducedBy = m.ProducedBy,
        CreatedAt = m.CreatedAt,
        Metadata = m.Metadata is null ? null : new Dictionary<string, string>(m.Metadata)
    };

    /// <summary>
    /// The shared read-modify-write-with-retry loop both <see cref="AppendAsync"/> and
    /// <see cref="RemoveAsync"/> need — re-loads and re-applies the mutation on a
    /// <see cref="ConcurrencyException"/> (another replica wrote between this read and this
    /// save) rather than overwriting it or giving up.
    /// </summary>
    private async Task MutateWithRetryAsync(
        string focusKey,
        Action<Domain.Aggregates.Focus> mutate,
        bool createIfMissing,
        string? producedBy,
        CancellationToken ct)
    {
        // Each attempt reloads the aggregate, so the mutation is applied to the latest saved state
        // and never to the copy that lost the race.
        for (var attempt = 1; ; attempt++)
        {
            var focus = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
            if (focus is null)
            {
                if (!createIfMissing)
                {
                    _logger.LogDebug(
                        "focus_memory mutate skipped: focus {FocusKey} does not exist",
                        focusKey);
                    return;
                }

                // Without a producer the new focus is created as "system". The focus key is used
                // as both its key and its text.
                focus = Domain.Aggregates.Focus.Create(
                    focusKey: focusKey,
                    focusText: focusKey,
                    agentId: string.IsNullOrWhiteSpace(producedBy) ? "system" : producedBy!);
            }

            // The mutation runs again on every attempt, so it has to give the right result when
            // applied to a freshly loaded aggregate.
            mutate(focus);

            try
            {
                await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);
                return;
            }
            catch (ConcurrencyException) when (attempt < MaxWriteRetries)
            {
                // The log text says "appending", but RemoveAsync goes through this same path.
                _logger.LogDebug(
                    "Optimistic-concurrency conflict appending memory to {FocusKey} (attempt {Attempt}/{Max}); retrying",
                    focusKey, attempt, MaxWriteRetries);
                // loop and re-apply against a fresh load
            }
        }
    }
}
