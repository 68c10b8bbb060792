/*
 * Keeps scheduled saga timeouts in a dictionary keyed by timeout id, with every access locked on
 * the dictionary itself. Claiming a due timeout removes it, so this store hands each timeout out
 * once.
 */
namespace Dispatch.IO.Saga;

/// <summary>Volatile in-process <see cref="ISagaTimeoutStore"/>; timeouts are lost with the process.</summary>
internal sealed class InMemorySagaTimeoutStore : ISagaTimeoutStore
{
    private readonly Dictionary<Guid, SagaTimeout> _timeouts = [];

    public Task ScheduleAsync(SagaTimeout timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(timeout);
        // Scheduling an id that is already present replaces the earlier timeout.
        lock (_timeouts)
            _timeouts[timeout.Id] = timeout;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SagaTimeout>> ClaimDueAsync(DateTimeOffset now, int batchSize, CancellationToken ct)
    {
        lock (_timeouts)
        {
            // Takes the earliest due first, at most batchSize of them, and copies them into an
            // array before any are removed from the dictionary being queried.
            SagaTimeout[] due = [.. _timeouts.Values.Where(t => t.DueAt <= now).OrderBy(t => t.DueAt).Take(batchSize)];
            foreach (var timeout in due)
                _timeouts.Remove(timeout.Id);
            return Task.FromResult<IReadOnlyList<SagaTimeout>>(due);
        }
    }

    public Task CancelAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        lock (_timeouts)
        {
            // ToList copies the matches first, so removing them does not change the dictionary
            // while it is enumerated.
            foreach (var timeout in _timeouts.Values.Where(t =>
                         t.SagaName == sagaName && t.CorrelationId == correlationId).ToList())
                _timeouts.Remove(timeout.Id);
        }
        return Task.CompletedTask;
    }
}
