namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Wakes the sync exchange loop early: signalled when an intent is appended or the hub announces
/// new intents. Signals coalesce; one pending signal wakes one wait.
/// </summary>
public sealed class SyncWakeup
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Asks the loop to run now.</summary>
    public void Signal()
    {
        try { _signal.Release(); }
        catch (SemaphoreFullException) { /* already signalled */ }
    }

    /// <summary>Returns true when signalled, false when <paramref name="timeout"/> passed first.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
