namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Scoping context for assignment-bound lifecycle transitions (<c>Can_Modify_Data.md</c>): the tenant
/// plus the authenticated principal. <c>UserId</c> must identify a user <i>assigned</i> to the entity —
/// the host enforces that at the boundary (the lifecycle package only scopes to the tenant).
/// <paramref name="Email"/> carries the principal's email when the host resolves it (e.g. from OAuth
/// claims, Grid/FractAL-2.md §3.7) — the <c>create_new_reassign_user</c> target source picks from it.
/// </summary>
public sealed record LifecycleActor(string TenantId, string UserId, string? Email = null);
