using System.Text.Json.Serialization;

namespace ValraVan.Identity.Abstractions;

/// <summary>
/// The endpoints of an OIDC discovery document (<c>.well-known/openid-configuration</c>).
/// </summary>
public sealed class OidcMetadata
{
    [JsonPropertyName("issuer")]
    public string Issuer { get; init; } = string.Empty;

    [JsonPropertyName("authorization_endpoint")]
    public string AuthorizationEndpoint { get; init; } = string.Empty;

    [JsonPropertyName("token_endpoint")]
    public string TokenEndpoint { get; init; } = string.Empty;

    [JsonPropertyName("jwks_uri")]
    public string JwksUri { get; init; } = string.Empty;

    /// <summary>Null when the provider offers no dynamic client registration.</summary>
    [JsonPropertyName("registration_endpoint")]
    public string? RegistrationEndpoint { get; init; }
}
