using System.Text.Json.Serialization;

namespace ValraVan.MCP.Server.Endpoints;

/// <summary>
/// Client metadata posted to the Dynamic Client Registration endpoint (RFC 7591).
/// </summary>
public sealed class OAuthRegistrationRequest
{
    [JsonPropertyName("redirect_uris")]
    public string[]? RedirectUris { get; init; }
}

/// <summary>
/// The registered client's information returned by the registration endpoint (RFC 7591 §3.2.1).
/// </summary>
public sealed class OAuthRegistrationResponse
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; init; } = string.Empty;

    [JsonPropertyName("client_secret")]
    public string ClientSecret { get; init; } = string.Empty;

    [JsonPropertyName("registration_access_token")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RegistrationAccessToken { get; init; }

    [JsonPropertyName("registration_client_uri")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RegistrationClientUri { get; init; }

    [JsonPropertyName("redirect_uris")]
    public string[] RedirectUris { get; init; } = [];

    [JsonPropertyName("token_endpoint_auth_method")]
    public string TokenEndpointAuthMethod { get; init; } = "client_secret_basic";
}
