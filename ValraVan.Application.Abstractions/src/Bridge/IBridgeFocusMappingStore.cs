// Appendix B: bridge-owned `physicalAgentId -> focusKey -> cursorAgentId` map.
// MUST be exact mirror of core's cursor prefix+key convention:
//   <prefix>:<userSub>:<physicalAgentId>:<focusKey>  where <physicalAgentId>:<focusKey> is a brand-
//   new segment suffix — it does NOT overload the legacy `agentId:focusKey`
//   cursor key shape (a focusKey containing `:` was parsed as agent:focus and
//   broke FocusKey/AgentId routing). The shape is deliberately distinct so it
//   can never collide with or corrupt existing core cursor keys. Delete/TTL keyed
//   off the BRIDGE'S virtual id lifetime, NOT a focus cursor DEL (core's short,
//   non-blocking, NOOP-WAIT "default agent" cursor retry -- ADR-002), NEVER core's
//   cleanupphysicalagent (nukes ALL focuses owned by the physical id).
//
// The hidden cost of virtualization the review called out: bridge now owns management of
// a new thing — the id->focus map with IDLE EVICTION (reap-after-delivery).
// SCOPE OF THIS STORE: the map FILE itself owns eviction — the
// one virtual id in this map is stamped EvictDelaySeconds after delivery and a forced
// restart has a bounded cleanup debt. What this store MAY NOT claim is relationship
// reconciliation: the strikethrough part. after a bridge restart (or whenever it's
// otherwise unsure), it does a runtime scan of these relationships against the core's
// REGISTERED BRIDGE AGENTS — the core's authoritative view of who currently owns what
// — to reconcile components without baggage in the mapping-reconciliation sense: a
// virtual id whose owning core agent is gone is a MAPPING CONTRADICTION and must be
// reaped HERE (the map is the only teardown owner of virtual ids) — "sweep one layer
// down to the mapping" never means "leave the virtual the core already deleted".
using ValraVan.Application.Abstractions;

namespace ValraVan.Application.Abstractions.Bridge;

/// <summary>
/// Keys on physical id plus focus key so a focus key containing ':' cannot be read back as
/// agent:focus.
/// </summary>
public interface IBridgeFocusMappingStore
{
    /// <summary>
    /// Returns null when no mapping exists; the caller then binds a fresh cursor agent.
    /// </summary>
    Task<string> GetAsync(
        string physicalAgentId, string focusKey, CancellationToken ct = default);

    Task SetAsync(
        string physicalAgentId, string focusKey, string cursorAgentId,
        CancellationToken ct = default);

    Task RemoveAsync(
        string physicalAgentId, string focusKey, CancellationToken ct = default);

    /// <summary>
    /// Returns the removed pairs so the caller can tear down each cursor agent after clearing the
    /// map.
    /// </summary>
    Task<IReadOnlyList<(string FocusKey, string CursorAgentId)>> RemoveByAgentAsync(
        string physicalAgentId, CancellationToken ct = default);

    /// <summary>
    /// Reconcile every ACTIVE virtual's mapping against the core's live
    /// bridge-agent set and clear the entries it doesn't own. This is how the mapping's
    /// design contract — above, the strikethrough part — becomes real: "a
    /// reconciliation sweep (or a scan of the relationship maps against core's
    /// registered bridge agents at runtime)" reconciles the virtuals in view
    /// against the core agents in view, so the mapping component is sweepable down and
    /// back. When a core agent is deleted or reaped without its virtual ids being
    /// removed, the old mapping entry lingered and the next physical delivery for that
    /// focus resolved to the DEAD cursor instead of binding a fresh one.
    /// <paramref name="activeAgentIds"/> = the ids the core reports as owned (grounded
    /// in the already-fetched bridge-agent scan, no extra io); the caller decides scope
    /// (the periodic sweep passes the every-user enumeration mirrored from the senders
    /// list). Contradiction-only: shared / no-longer-heartbeating cores keep their
    /// mappings; only entries whose owning core agent is gone are removed.
    /// </summary>
    Task<int> SweepOrphansAsync(
        IReadOnlySet<string> activeAgentIds, CancellationToken ct = default);

}
