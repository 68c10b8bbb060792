namespace ValraVan.Plugin.GitHub.Inbox;

/// <summary>
/// One open pull request or issue listed beside a repository snapshot; each text field is null
/// when GitHub's answer lacked it.
/// </summary>
public sealed record GitHubOpenItem(int Number, string? Title, string? Author, string? UpdatedAt, string? Url);
