namespace ValraVan.Plugin.GitHub;

/// <summary>
/// Configuration options for the GitHub plugin.
///
/// The per-user PAT is stored in the user's credentials vault.
/// </summary>
public sealed class GitHubPluginOptions
{
    /// <summary>
    /// Default owner (username or org) when not specified in a request.
    /// </summary>
    public string? DefaultOwner { get; set; }

    /// <summary>
    /// GitHub API base URL. Default: https://api.github.com
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://api.github.com";

    /// <summary>
    /// Default items per page for list/search operations. Default: 30.
    /// </summary>
    public int DefaultPerPage { get; set; } = 30;

    /// <summary>
    /// Request timeout. Default: 30 seconds.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
