using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.GitHub;

/// <summary>
/// A user's saved GitHub credentials, stored as <c>{"personalAccessToken": "..."}</c>.
/// </summary>
public sealed class GitHubCredentials : IPluginCredentials
{
    public string PersonalAccessToken { get; set; } = string.Empty;

    public bool IsValid() => !string.IsNullOrWhiteSpace(PersonalAccessToken);

    /// <summary>Shows at most the last four characters of the token.</summary>
    public object GetMaskedView() => new
    {
        PersonalAccessToken = string.IsNullOrEmpty(PersonalAccessToken)
            ? "(not set)"
            : "****" + PersonalAccessToken[^Math.Min(4, PersonalAccessToken.Length)..],
    };
}
