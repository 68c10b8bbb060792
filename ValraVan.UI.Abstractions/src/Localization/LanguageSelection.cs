using System.Globalization;

namespace ValraVan.UI.Abstractions.Localization;

/// <summary>
/// The active language code, the .NET <see cref="CultureInfo"/> to apply, and which
/// precedence step won.
/// </summary>
/// <remarks>
/// See <see cref="LanguageSource"/> for the possible sources.
/// </remarks>
public sealed record LanguageSelection(
    string Lang,
    CultureInfo Culture,
    LanguageSource Source);
