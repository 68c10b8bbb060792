namespace ValraVan.UI.Abstractions.Services;

/// <summary>Webhook plugin registration row for admin UI grids.</summary>
public sealed record UiWebhookRegistrationView(
    string SourceId,
    string DisplayName,
    string PluginKey,
    string Algorithm,
    string SignatureHeader,
    string SecretPreview,
    bool IsActive,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>Result of generating or rotating a webhook signing secret.</summary>
public sealed record UiWebhookGenerateResult(
    bool Success,
    string? Error,
    string? SourceId = null,
    string? WebhookUrl = null,
    string? Secret = null,
    bool WasUpdate = false);

/// <summary>Result of testing plugin API credentials with a platform provider.</summary>
public sealed record UiPluginCredentialTestResult(
    bool Success,
    string Detail,
    bool Supported);

/// <summary>OAuth authorization descriptor returned before user completes consent.</summary>
public sealed record UiOAuthAuthorizationResult
{
    /// <summary>
    /// Both properties are required init-only members, so an object initializer must set them and
    /// they cannot change after construction.
    /// </summary>
    public required string AuthorizationUrl { get; init; }
    /// <summary>
    /// This is the OAuth state value, which the consent callback returns unchanged so the response
    /// can be matched to this authorization request.
    /// </summary>
    public required string State { get; init; }
}

/// <summary>Connection navigation panel contributed by a plugin.</summary>
public sealed record UiConnectionPanel(
    string PluginKey,
    string PageKey,
    string Title,
    string? Icon);
