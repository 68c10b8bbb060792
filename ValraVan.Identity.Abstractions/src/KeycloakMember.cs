namespace ValraVan.Identity.Abstractions;

/// <summary>
/// One account of the realm, with its realm roles.
/// </summary>
public sealed record KeycloakMember(
    string Id,
    string Username,
    string? Email,
    bool Enabled,
    IReadOnlyList<string> RealmRoles);
