namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// Per (tenant, user) "currently PINned agent" — the user's current
/// Bridge channel. HTTP-O rows-own-user scope: scope comes from the
/// route, never the body. A row's existence IS the pinned flag; unpin
/// deletes it (a cleared pin reads back as no row). All methods take the
/// userId explicitly — no principal-carried identity anywhere in impl.
/// </summary>
public interface IUserBridgePinStore
{
    /// <summary>The pinned agentId for this user, or null if unpinned.</summary>
    Task<string?> GetAsync(string tenantId, string userId, CancellationToken ct = default);

    /// <summary>
    /// Pin exactly one agent for this user (single active pin — replaces
    /// any previously pinned agent).
    /// </summary>
    Task SetAsync(string tenantId, string userId, string agentId, CancellationToken ct = default);

    /// <summary>Clear the pin (delete the row). No-op if there is none.</summary>
    Task ClearAsync(string tenantId, string userId, CancellationToken ct = default);

    /// <summary>Every user in the tenant with a live pin row — the feeder's scan set.</summary>
    Task<IReadOnlyList<string>> ListPinnedUsersAsync(string tenantId, CancellationToken ct = default);
}
