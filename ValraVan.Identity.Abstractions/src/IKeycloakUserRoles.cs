namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Reads a Keycloak user's realm role names.
/// </summary>
public interface IKeycloakUserRoles
{
    /// <summary>Realm roles granted to the user.</summary>
    Task<IReadOnlyList<string>> GetUserRealmRolesAsync(string userId, CancellationToken cancellationToken = default);
}
