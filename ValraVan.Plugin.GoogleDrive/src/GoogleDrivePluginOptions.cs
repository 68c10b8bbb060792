namespace ValraVan.Plugin.GoogleDrive;

/// <summary>
/// Settings of the Google Drive plugin, bound from <c>Plugins:GoogleDrive</c>. The per-user OAuth
/// tokens are stored in the user's credentials vault.
/// </summary>
public sealed class GoogleDrivePluginOptions
{
    /// <summary>Drive API base URL; request paths start with <c>/drive/v3</c>.</summary>
    public string ApiBaseUrl { get; set; } = "https://www.googleapis.com";

    /// <summary>Files per page for search and list when the request names none.</summary>
    public int DefaultPageSize { get; set; } = 20;

    /// <summary>Request timeout.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
