using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dispatch.IO.Saga;

/// <summary>
/// Per-key async mutex: serializes callers that share a key while letting disjoint keys proceed in
/// parallel. Used by the coordinator to read-modify-write a single saga instance without overlapping
/// with itself. Per-key mutex entries are refcounted and reclaimed when idle.
/// </summary>
internal sealed class KeyedAsyncLock
{
    private readonly Dictionary<string, Entry> _gates = new(StringComparer.Ordinal);

    /// <summary>
    /// Acquires the lock for <paramref name="key"/>. Awaiting the returned task blocks until earlier
    /// callers with the same key have released; cancellation aborts the wait.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(string key, CancellationToken ct)
    {
        Entry entry;
        // The same lock guards the refcount and the dictionary, so an entry cannot be removed
        // between lookup and increment.
        lock (_gates)
        {
            if (!_gates.TryGetValue(key, out entry!))
            {
                entry = new Entry();
                _gates[key] = entry;
            }

            // The count is raised before waiting, so an entry with waiters is never reclaimed from
            // under them.
            entry.Holders++;
        }

        try
        {
            await entry.Semaphore.WaitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait must drop its reference, or the entry would stay in the
            // dictionary forever.
            ReleaseReference(key, entry);
            throw;
        }

        return new Releaser(this, key, entry);
    }

    private void ReleaseReference(string key, Entry entry)
    {
        // Holders counts everyone holding or waiting; at zero nobody can reach the entry again, so
        // it is removed.
        bool reclaim;
        lock (_gates)
        {
            entry.Holders--;
            reclaim = entry.Holders == 0;
            if (reclaim)
            {
                _gates.Remove(key);
            }
        }

        if (reclaim)
        {
            // Disposed outside the lock, once it is out of the dictionary and no caller holds it.
            entry.Dispose();
        }
    }

    private sealed class Entry : IDisposable
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Holders;

        public void Dispose() => Semaphore.Dispose();
    }

    private sealed class Releaser : IDisposable
    {
        private KeyedAsyncLock? _owner;
        private readonly string _key;
        private readonly Entry _entry;

        public Releaser(KeyedAsyncLock owner, string key, Entry entry)
        {
            _owner = owner;
            _key = key;
            _entry = entry;
        }

        public void Dispose()
        {
            // Clearing the owner makes a second Dispose a no-op, so the semaphore is never
            // released twice.
            KeyedAsyncLock? owner = _owner;
            if (owner is null)
            {
                return;
            }

            // The semaphore is released before the reference is dropped, so a waiter wakes on a
            // live semaphore and not a disposed one.
            _entry.Semaphore.Release();
            owner.ReleaseReference(_key, _entry);
            _owner = null;
        }
    }
}
