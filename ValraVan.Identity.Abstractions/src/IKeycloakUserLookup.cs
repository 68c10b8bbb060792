namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Looks Keycloak users up by a custom attribute — the other direction from
/// <see cref="IKeycloakUserAttributes"/>, which reads one off a known user.
/// </summary>
public interface IKeycloakUserLookup
{
    /// <summary>The id of the user whose <paramref name="key"/> attribute equals <paramref name="value"/>, or null.</summary>
    Task<string?> GetUserIdByAttributeAsync(string key, string value, CancellationToken cancellationToken = default);
}
