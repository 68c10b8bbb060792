using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// <see cref="IStagedWrites"/> for an EF Core context: snapshots the
/// change-tracker contents at the start of a caller's unit of work and
/// detaches only the entities tracked after that snapshot.
///
/// <para>The same context (and therefore the same change tracker) may serve
/// several operations. Snapshot-and-discard compares entity references, so an
/// entity belongs to this operation exactly when it was not already tracked
/// when the snapshot was taken.</para>
///
/// <para>Leaving a failed save's unsaved work tracked would let the next
/// save complete it; detaching it prevents that.</para>
/// </summary>
public sealed class PendingWrites : IStagedWrites
{
    readonly DbContext? _context;

    // Entities already tracked when this operation began.
    readonly HashSet<object> _alreadyPending;

    PendingWrites(DbContext? context, HashSet<object> alreadyPending)
    {
        _context = context;
        _alreadyPending = alreadyPending;
    }

    /// <summary>
    /// Captures the context's current change-tracker contents as the baseline
    /// this operation's own writes are measured against. A null context
    /// captures nothing and its discards are no-ops.
    /// </summary>
    public static PendingWrites Capture(DbContext? context)
    {
        if (context is null)
            return new PendingWrites(null, new HashSet<object>());

        // Reference equality is used so that entities which override Equals are still told apart
        // as separate instances. A later discard depends on this to keep an already-tracked entity
        // and detach an equal-looking new one.
        var already = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // This snapshot includes every state, including Unchanged and Deleted, so anything already
        // tracked at capture time survives both discard methods.
        foreach (var entry in context.ChangeTracker.Entries())
            already.Add(entry.Entity);
        return new PendingWrites(context, already);
    }

    public void DiscardIntroduced()
    {
        if (_context is null) return;

        // Collect-then-mutate rather than iterating the tracker's own
        // enumeration: detaching an entry changes the collection being
        // enumerated.
        var introduced = _context.ChangeTracker.Entries()
            .Where(e => !_alreadyPending.Contains(e.Entity))
            .ToList();
        // Detaching drops the pending insert, update or delete, so a later SaveChanges on the
        // shared context cannot finish this unit's failed work.
        foreach (var entry in introduced)
            entry.State = EntityState.Detached;
    }

    public void DiscardAdded()
    {
        if (_context is null) return;

        // Only new inserts from this unit are dropped here. Entities that were modified or deleted
        // after the snapshot, or that were first attached after it in a state other than Added,
        // stay tracked.
        var additions = _context.ChangeTracker.Entries()
            .Where(e => e.State == EntityState.Added && !_alreadyPending.Contains(e.Entity))
            .ToList();
        foreach (var entry in additions)
            entry.State = EntityState.Detached;
    }
}
