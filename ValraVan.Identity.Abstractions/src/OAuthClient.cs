namespace ValraVan.Identity.Abstractions;

/// <summary>
/// A tenant's registered OAuth client and its credentials, as kept in the secret store.
/// </summary>
public sealed class OAuthClient
{
    public string ClientId { get; init; } = string.Empty;

    public string ClientSecret { get; init; } = string.Empty;

    public string[] RedirectUris { get; init; } = [];

    /// <summary>Set when the provider issued one at dynamic registration (RFC 7591).</summary>
    public string? RegistrationAccessToken { get; init; }

    public string? RegistrationClientUri { get; init; }

    /// <summary>How the client authenticates at the token endpoint; RFC 7591's default.</summary>
    public string TokenEndpointAuthMethod { get; init; } = "client_secret_basic";
}
