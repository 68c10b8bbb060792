namespace ValraVan.Plugin.Mail;

/// <summary>
/// Mail provider authentication credentials (Microsoft Graph, Google Mail).
/// </summary>
public sealed class MailCredentials
{
    /// <summary>OAuth access token for API calls.</summary>
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>OAuth refresh token for token renewal.</summary>
    public string? RefreshToken { get; set; }

    /// <summary>User's email address (optional, from OAuth response).</summary>
    public string? Email { get; set; }

    /// <summary>Token expiration time.</summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>Mail provider (microsoft, google).</summary>
    public string? Provider { get; set; }

    /// <summary>When OAuth connection was established.</summary>
    public DateTime? ConnectedAt { get; set; }

    /// <summary>Scopes granted by OAuth.</summary>
    public List<string>? Scopes { get; set; }

    /// <summary>Whether credentials are valid (has access token or refresh token).</summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken);
}
