using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Registry of runtime-managed default focuses, keyed per tenant. Backs the
/// <c>focus resolvedefault --list</c> enumeration, replacing the focus-key
/// prefix scan that could not reconstruct the storage user key.
/// </summary>
public interface IDefaultFocusOwnerRegistry
{
    /// <summary>Records the default focus for a user scope so it shows up in
    /// subsequent owner listings — design decision #6: the registry is the
    /// runtime source of known user scopes; the webhook config store is a
    /// secondary, user-managed source.</summary>
    Task RegisterAsync(ScopeContext scope, CancellationToken ct = default);

    /// <summary>Lists the owned default focuses for a tenant.</summary>
    Task<IReadOnlyList<DefaultFocusOwner>> ListOwnersAsync(string tenantId, CancellationToken ct = default);
}
