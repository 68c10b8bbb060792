namespace ValraVan.Application.Abstractions;

/// <summary>
/// Tracks the live bridge connection references per tenant and user.
/// </summary>
public interface IBridgeConnectionRegistry
{
    Task AddAsync(string tenantId, string userSub, string connectionRef, string bridgeId = null, CancellationToken ct = default);
    Task RemoveAsync(string tenantId, string userSub, string connectionRef, string bridgeId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns every live connection ref for the user; a null bridgeId does not filter by bridge.
    /// </summary>
    Task<IReadOnlyList<string>> GetRefsAsync(string tenantId, string userSub, string bridgeId = null, CancellationToken ct = default);
}
