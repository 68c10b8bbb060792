namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Reads and writes a string attribute on a Keycloak user.
/// </summary>
public interface IKeycloakUserAttributes
{
    Task<string?> GetUserAttributeAsync(string userId, string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// value is nullable, so an implementation may use null to clear the attribute.
    /// </summary>
    Task SetUserAttributeAsync(string userId, string key, string? value, CancellationToken cancellationToken = default);
}
