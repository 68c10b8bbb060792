using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>
/// One tenant's registration: which client ID + secret serves sign-in for that tenant.
/// `Tenant` identifies the deployment the registration belongs to.
/// </summary>
public sealed record TenantOAuthProvider(string ClientId, string ClientSecret, string Tenant);

/// <summary>
/// Redacted view of a tenant provider registration for listing/reporting — never carries
/// the `ClientSecret`. `HasClientSecret` replaces it.
/// </summary>
public sealed record TenantOAuthProviderSummary(
    string Provider,
    string ClientId,
    string Tenant,
    bool HasClientSecret);

/// <summary>
/// Cross-plugin DTO summarizing a completed OAuth flow: the provider, the tokens obtained,
/// the account's e-mail, the granted scopes and when the connection was made.
/// </summary>
public sealed record OAuthCompletedAuthorization(
    string Provider,
    string AccessToken,
    string? RefreshToken,
    DateTime? ExpiresAt,
    string? Email,
    IReadOnlyList<string> GrantedScopes,
    DateTime ConnectedAt);

/// <summary>
/// Result of ensuring fresh OAuth credentials — what was returned to the caller and
/// whether the token was actually refreshed in the process (so the caller can persist the
/// new credentials). When the stored credentials are unusable, `Credentials` is null and
/// `Error` carries a short reason.
/// </summary>
public record OAuthTokenRefreshResult
{
    /// <summary>
    /// Defaults to false when an initializer leaves it out. False means the returned credentials
    /// are the stored ones, so there is nothing new to persist.
    /// </summary>
    public bool WasRefreshed { get; init; }

    /// <summary>
    /// The returned credentials document. When `WasRefreshed`, the caller should persist it.
    /// Disposable — the caller owns it and disposes once consumed.
    /// </summary>
    public JsonDocument? Credentials { get; init; }

    /// <summary>
    /// Null unless set. Nothing here ties it to Credentials being null. Record equality compares
    /// Credentials by reference, because JsonDocument does not override Equals.
    /// </summary>
    public string? Error { get; init; }
}
