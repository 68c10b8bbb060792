namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Result of initiating an OAuth flow.
/// </summary>
public record OAuthStartResult(
    string AuthorizationUrl,
    string State,
    string? CsrfNonce = null);

/// <summary>
/// Result of completing an OAuth callback.
/// </summary>
public record OAuthCallbackResult(
    bool Success,
    string? Error);

/// <summary>
/// Read-only info about an OAuth connection for a plugin.
/// </summary>
public record OAuthConnectionInfo(
    string PluginName,
    bool HasCredentials);
