using System.Collections.Concurrent;
using System.Text.Json;

namespace Dispatch.IO.Saga;

/// <summary>
/// Volatile in-process implementation of <see cref="ISagaStateStore{TState}"/>.
/// Suitable for tests, demos and single-process apps. States are deep-cloned on every read and write
/// so callers never alias the stored instance and any mutation is isolated to the pending save.
/// </summary>
public sealed class InMemorySagaStateStore<TState> : ISagaStateStore<TState>
    where TState : class, ISagaState
{
    /// <summary>
    /// Ordinal comparison: correlation ids differing only in case are distinct instances.
    /// </summary>
    private readonly ConcurrentDictionary<string, TState> _instances = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public Task<TState?> LoadAsync(string correlationId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        return Task.FromResult(_instances.TryGetValue(correlationId, out var found)
            ? Clone(found)
            : null);
    }

    /// <inheritdoc />
    /// <exception cref="SagaConcurrencyException">
    /// The instance was updated by another writer at a newer version, was concurrently deleted, or
    /// is being applied as a new instance (version 0) while one already exists.
    /// </exception>
    public Task SaveAsync(TState state, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrEmpty(state.CorrelationId);

        // Version 0 means a not-yet-saved state; any other value is the version the caller last
        // loaded.
        var expected = state.Version;
        var stored = Clone(state);
        // The clone carries the bumped version, e.g. a state loaded at version 3 is stored as
        // version 4.
        stored.Version = expected + 1;

        if (expected == 0)
        {
            // Only an insert if no other writer has created one in the meantime.
            if (!_instances.TryAdd(state.CorrelationId, stored))
                throw new SagaConcurrencyException(
                    $"Expected to insert saga '{state.CorrelationId}' as a new instance (version 0), but one already exists.");
        }
        else
        {
            // Retried only when TryUpdate loses a race where the value changed but its version did
            // not; a real version mismatch throws instead.
            while (true)
            {
                if (!_instances.TryGetValue(state.CorrelationId, out var current))
                    throw new SagaConcurrencyException(
                        $"Expected to update saga '{state.CorrelationId}' at version {expected}, but no instance exists.");

                if (current.Version != expected)
                    throw new SagaConcurrencyException(
                        $"Concurrency conflict saving saga '{state.CorrelationId}': expected version {expected}, found {current.Version}.");

                // Compares against the exact instance read above, so a concurrent replace between
                // the read and this call makes it fail and loop.
                if (_instances.TryUpdate(state.CorrelationId, stored, current))
                    break;
            }
        }

        // The caller's instance is bumped only after a successful write, so a thrown conflict
        // leaves its version unchanged.
        state.Version = expected + 1;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteAsync(string correlationId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(correlationId);
        // Deleting a missing id is a no-op, and no version is checked.
        _instances.TryRemove(correlationId, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A JSON round trip: only members System.Text.Json serializes survive, so anything it skips is
    /// lost on every load and save.
    /// </summary>
    private static TState Clone(TState state) =>
        JsonSerializer.Deserialize<TState>(JsonSerializer.SerializeToUtf8Bytes(state))!;
}
