namespace ValraVan.Domain.Inbox;

/// <summary>
/// Decides whether an incoming remote snapshot should replace the one currently stored —
/// the defence against an offline device overwriting a newer copy it never saw.
///
/// Timestamps are the primary signal.
/// </summary>
public static class RemoteSnapshotFreshness
{
    /// <summary>
    /// True when <paramref name="incoming" /> is strictly newer than the supplied current
    /// values. When either side carries no timestamp any incoming snapshot is accepted.
    ///
    /// The comparison takes raw values rather than a <see cref="RemoteSnapshot" />.
    /// </summary>
    public static bool IsNewer(
        RemoteSnapshot incoming,
        DateTime? currentUpdatedAt,
        string? currentVersion)
    {
        // Both timestamps must be present; equal times return false, so a copy carrying the same
        // update time is not taken as newer.
        if (incoming.RemoteUpdatedAt is { } incomingAt && currentUpdatedAt is { } currentAt)
            return incomingAt > currentAt;

        // No usable wall clocks to compare: the version tokens are opaque and need not be
        // comparable, so the snapshot is accepted.
        return true;
    }

    /// <summary>
    /// Passes current.RemoteVersion through although the timestamp rule never reads it, so equal or
    /// missing clocks decide alone.
    /// </summary>
    public static bool IsNewer(RemoteSnapshot incoming, RemoteSnapshot current) =>
        IsNewer(incoming, current.RemoteUpdatedAt, current.RemoteVersion);

    /// <summary>
    /// True when accepting <paramref name="incoming" /> would move the stored copy BACKWARDS
    /// in time — an offline device pushing a copy it never saw. Deliberately the hard,
    /// unmistakable case only: a newer remote copy is not treated as stale.
    ///
    /// A snapshot carrying no <see cref="RemoteSnapshot.RemoteUpdatedAt" /> is not proven stale.
    /// </summary>
    public static bool IsStale(RemoteSnapshot incoming, DateTime? currentUpdatedAt)
    {
        // Missing either timestamp gives false, the opposite default of IsNewer, so an untimed
        // copy is accepted yet never flagged stale.
        if (incoming.RemoteUpdatedAt is not { } incomingAt ||
            currentUpdatedAt is not { } currentAt)
        {
            return false;
        }

        // Strictly earlier only: equal timestamps are neither newer nor stale, so such a copy is
        // rejected but unflagged.
        return incomingAt < currentAt;
    }
}
