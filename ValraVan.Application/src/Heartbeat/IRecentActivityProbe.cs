namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Answers "was anything else still in flight recently" without standing up an
/// evaluation per event. BBQueue events
/// and the user's message become processing threads visible to `thread list`, but
/// heartbeat assessment is per event; this gives §7 clustering a cheap signal that
/// a burst of threads is a traffic surge rather than N unrelated plugin crashes.
/// </summary>
public interface IRecentActivityProbe
{
    /// <summary>True when any durable activity newer than <paramref name="window"/>
    /// exists (BBQueue rows or non-terminal processing threads).</summary>
    Task<bool> HasRecentActivityAsync(TimeSpan window, CancellationToken ct);
}
