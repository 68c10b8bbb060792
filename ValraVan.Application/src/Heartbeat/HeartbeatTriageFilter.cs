using ValraVan.Inbox.Contracts;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Filters inbox envelopes to decide whether heartbeat chat should
/// auto-route. Pulled out for unit test access without spinning up
/// the full orchestrator.
/// </summary>
internal static class HeartbeatTriageFilter
{
    /// <summary>
    /// Returns true when the orchestrator should leave the item alone:
    ///   - ParentItemId is set (synthesis or sub-event)
    ///   - Tier is missing or silent (no user-facing signal)
    ///   - TenantId is missing
    /// Anything else is a candidate for chat routing.
    /// </summary>
    public static bool ShouldSkip(InboxItemEmitted evt)
    {
        // Parent-linked items are skipped first, so synthesis written back as child items never
        // routes again.
        if (evt.ParentItemId.HasValue) return true;
        if (string.IsNullOrEmpty(evt.Tier)) return true;
        // Tier comparison ignores case, so "Silent" is skipped too.
        if (string.Equals(evt.Tier, "silent", StringComparison.OrdinalIgnoreCase)) return true;
        // Without a tenant, the pin lookup and broadcast fan-out have no scope to work in.
        if (string.IsNullOrEmpty(evt.TenantId)) return true;
        return false;
    }
}
