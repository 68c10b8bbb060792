namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>
/// Stable provider-slug constants so the rest of the codebase doesn't
/// reference magic strings.
/// </summary>
public static class OAuthProviders
{
    /// <summary>Provider slugs known to this build.</summary>
    public static readonly string[] Known = ["microsoft", "google"];
}
