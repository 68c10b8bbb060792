namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Reads the account-identity fields of a Keycloak user.
/// </summary>
public interface IKeycloakUserProfile
{
    /// <summary>
    /// Returns null when the user has no email.
    /// </summary>
    Task<string?> GetUserEmailAsync(string userId, CancellationToken cancellationToken = default);
}
