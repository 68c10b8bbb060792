using System.Text.Json;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Canonical JSON serializer options for Keycloak API calls.
/// </summary>
internal static class KeycloakJsonOptions
{
    /// <summary>
    /// Shared, so every use gets the same naming and case-insensitive reads; the options become
    /// read-only after first use by the serializer.
    /// </summary>
    public static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
