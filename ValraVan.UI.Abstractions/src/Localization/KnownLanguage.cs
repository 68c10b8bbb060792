namespace ValraVan.UI.Abstractions.Localization;

using System.Globalization;

/// <summary>
/// Describes an additional UI language.
/// </summary>
/// <param name="Tag">
/// Stable language tag that identifies the language.
/// </param>
/// <param name="EndonymName">
/// Display name written in that language's own script, e.g. <c>"繁體中文（台灣）"</c>
/// for <c>"zh-tw"</c>.
/// </param>
/// <param name="Culture">
/// The culture the language is known by.
/// </param>
public sealed record KnownLanguage(string Tag, string EndonymName, CultureInfo Culture);
