namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Ignore List for the Default Focus Hygiene surface (the default-focus removal
/// Wired migrates off the fixed removal list onto the Repair Engine's migration
/// surface).
///
/// Holds signatures the user has dismissed as non-managed default focuses, so the
/// surface's full scan no longer surfaces them on subsequent reports. Advisory by design
/// (feature-wave decision: repair-reported user overrides like
/// _default.meta/_default.menu are advisory, not hard-protected): the Hygiene
/// removal path does NOT consult this set — only an explicit CLI removal is a
/// deliberate user selection, so an ignored signature is still removable by naming
/// it. Flag membership is "this signature is a deliberate user artifact, list it" —
/// not "the removal path treats it as protected". Default-owned signatures stay
/// allowlisted regardless (the engine's built-in allowlist); the ignore list is for
/// the non-default overrides _default.menu/_default.meta/_default.sm.
///
/// Keyed by tenant + storage user key + signature. A time-bounded suppression may set
/// a TTL per entry; the ignore-exactly list uses no TTL. A malformed signature is
/// deterministically absent from the surface.
/// </summary>
public interface IDefaultFocusHygieneIgnoreStore
{
    /// <summary>
    /// Advisory only: removal paths do not consult this set, so a signature that is ignored can
    /// still be removed by naming it.
    /// </summary>
    Task<bool> IsIgnoredAsync(string tenantId, string storageUserKey, string signature, CancellationToken ct = default);

    /// <summary>Ignores a signature, optionally with a TTL (the in-memory impl accepts
    /// and ignores it — only the Redis wiring implements timed entries).</summary>
    Task IgnoreAsync(string tenantId, string storageUserKey, string signature, TimeSpan? ttl, CancellationToken ct = default);
}
