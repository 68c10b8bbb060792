namespace ValraVan.UI.Inbox;

/// <summary>
/// Maps a plugin-declared semantic emphasis tone (``accent``,
/// ``positive``/``negative``, ``info``/``warning``) to an existing themed
/// class suffix. Unknown or missing values fall back to ``line`` (the
/// neutral default) rather than crashing on free-form plugin payloads.
/// </summary>
public static class PresentedToneClasses
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Positive", padded values and null all give "line".
    /// </summary>
    public static string For(string? tone) => tone switch
    {
        "accent" => "accent",
        "positive" => "success",
        "negative" => "danger",
        "info" => "info",
        "warning" => "warn",
        _ => "line",
    };
}
