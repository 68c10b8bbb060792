/*
 * Records each incoming message once per idempotency key and tracks its processing outcome in a
 * DbContext. TryAddAsync checks for the key, then inserts the entry. If the insert fails and the
 * key now exists, it treats that as a duplicate. The mark methods load an entry by id, update its
 * status, lock and timestamps, and save. An unknown id is ignored. Times come from the injected
 * TimeProvider, or from the system clock when none is given.
 */
using Dispatch.IO;
using Microsoft.EntityFrameworkCore;

namespace Dispatch.IO.Inbox.EfCore;

/// <summary>
/// <see cref="IInboxStore"/> over a <see cref="DbContext"/> that maps <see cref="InboxEntry"/>
/// (see <see cref="InboxEntityConfiguration"/>).
/// </summary>
public sealed class EfCoreInboxStore : IInboxStore
{
    private readonly DbContext _context;
    private readonly TimeProvider _clock;

    public EfCoreInboxStore(DbContext context, TimeProvider? clock = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _clock = clock ?? TimeProvider.System;
    }

    private DbSet<InboxEntry> Entries => _context.Set<InboxEntry>();

    /// <inheritdoc />
    public async Task<bool> TryAddAsync(InboxEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.IdempotencyKey);

        // This check saves a round trip for the common duplicate. A race between two receivers is
        // handled by the catch below.
        if (await ExistsAsync(entry.IdempotencyKey, ct).ConfigureAwait(false))
            return false;

        // Fills in only the values the caller left unset, so ids and times that are supplied are
        // kept.
        if (entry.Id == Guid.Empty)
            entry.Id = Guid.NewGuid();
        if (entry.CreatedAt == default)
            entry.CreatedAt = _clock.GetUtcNow();

        Entries.Add(entry);
        try
        {
            await _context.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (DbUpdateException)
        {
            // A concurrent receiver won the unique key: this delivery is the duplicate.
            _context.Entry(entry).State = EntityState.Detached;
            // The entry is detached first so a later save of the shared context does not try it
            // again. This check tells a duplicate apart from other update failures, which are
            // rethrown.
            if (await ExistsAsync(entry.IdempotencyKey, ct).ConfigureAwait(false))
                return false;
            throw;
        }
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string idempotencyKey, CancellationToken ct) =>
        Entries.AsNoTracking().AnyAsync(e => e.IdempotencyKey == idempotencyKey, ct);

    /// <inheritdoc />
    public async Task MarkProcessedAsync(Guid entryId, CancellationToken ct)
    {
        var entry = await Entries.FirstOrDefaultAsync(e => e.Id == entryId, ct).ConfigureAwait(false);
        if (entry is null)
            return;
        // Clearing the lock releases the entry once it is marked done.
        entry.Status = EntryStatus.Dispatched;
        entry.ProcessedAt = _clock.GetUtcNow();
        entry.LockedUntil = null;
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task MarkFailedAsync(Guid entryId, string errorMessage, CancellationToken ct)
    {
        var entry = await Entries.FirstOrDefaultAsync(e => e.Id == entryId, ct).ConfigureAwait(false);
        if (entry is null)
            return;
        entry.RetryCount++;
        entry.LastError = errorMessage;
        entry.LockedUntil = null;
        // With MaxRetries 3, the third failure brings RetryCount to 3 and dead-letters the entry.
        // A MaxRetries of 0 or less never dead-letters.
        entry.Status = entry.MaxRetries > 0 && entry.RetryCount >= entry.MaxRetries
            ? EntryStatus.DeadLetter
            : EntryStatus.Failed;
        await _context.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
