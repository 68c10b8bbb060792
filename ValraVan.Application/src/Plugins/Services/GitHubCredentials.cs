using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Credentials model for GitHub-backed plugins.
/// </summary>
public class GitHubCredentials : IPluginCredentials
{
    /// <summary>
    /// Gets or sets the GitHub personal access token.
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the base URL for the GitHub API.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.github.com";

    /// <summary>
    /// Gets or sets the default GitHub organization.
    /// </summary>
    public string? DefaultOrg { get; set; }

    /// <inheritdoc />
    public bool IsValid() => !string.IsNullOrWhiteSpace(Token);

    /// <inheritdoc />
    public object GetMaskedView() => new
    {
        Token = string.IsNullOrEmpty(Token) ? "(not set)" : "****" + Token[^4..],
        BaseUrl,
        DefaultOrg
    };
}

/// <summary>
/// Credentials model for MinIO-backed plugins.
/// </summary>
public class MinioCredentials : IPluginCredentials
{
    /// <summary>
    /// Gets or sets the MinIO endpoint.
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the MinIO access key.
    /// </summary>
    public string AccessKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the MinIO secret key.
    /// </summary>
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether SSL is enabled.
    /// </summary>
    public bool UseSSL { get; set; } = true;

    /// <summary>
    /// Gets or sets the default bucket name.
    /// </summary>
    public string? DefaultBucket { get; set; }

    /// <inheritdoc />
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Endpoint) &&
        !string.IsNullOrWhiteSpace(AccessKey) &&
        !string.IsNullOrWhiteSpace(SecretKey);

    /// <inheritdoc />
    public object GetMaskedView() => new
    {
        Endpoint,
        AccessKey = string.IsNullOrEmpty(AccessKey) ? "(not set)" : "****" + AccessKey[^4..],
        SecretKey = string.IsNullOrEmpty(SecretKey) ? "(not set)" : "********",
        DefaultBucket,
        UseSSL
    };
}

/// <summary>
/// Generic key-value credentials for plugins with custom requirements.
/// </summary>
public class GenericCredentials : IPluginCredentials
{
    /// <summary>
    /// Gets or sets the key-value credential values.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new();

    /// <inheritdoc />
    public bool IsValid() => Values.Count > 0;

    /// <inheritdoc />
    public object GetMaskedView() => Values.ToDictionary(
        kv => kv.Key,
        kv => kv.Key.Contains("token", StringComparison.OrdinalIgnoreCase) ||
              kv.Key.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
              kv.Key.Contains("password", StringComparison.OrdinalIgnoreCase) ||
              kv.Key.Contains("key", StringComparison.OrdinalIgnoreCase)
            ? "********"
            : kv.Value);
}
