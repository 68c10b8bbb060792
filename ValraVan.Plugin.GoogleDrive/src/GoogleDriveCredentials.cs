/*
 * Holds a user's Drive OAuth tokens and client secret, with the three secret strings marked for
 * redaction and a masked view for display.
 */
using System;
using ValraVan.Plugin.Abstractions;
using ValraVan.Redaction.Abstractions;

namespace ValraVan.Plugin.GoogleDrive;

public sealed class GoogleDriveCredentials : IPluginCredentials
{
    [MustRedact("api-key")]
    public string AccessToken { get; set; } = string.Empty;

    [MustRedact("api-key")]
    public string RefreshToken { get; set; } = string.Empty;

    [MustRedact("api-key")]
    public string ClientSecret { get; set; } = string.Empty;

    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Either token counts, so a record holding only a refresh token passes here, but the callers
    /// then reject it for lacking an access token.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken);
    /// <summary>
    /// Each secret shows as "****" or "(not set)", and the expiry is shown unchanged.
    /// </summary>
    public object GetMaskedView() => new
    {
        AccessToken = string.IsNullOrEmpty(AccessToken) ? "(not set)" : "****",
        RefreshToken = string.IsNullOrEmpty(RefreshToken) ? "(not set)" : "****",
        ClientSecret = string.IsNullOrEmpty(ClientSecret) ? "(not set)" : "****",
        ExpiresAt,
    };
}
