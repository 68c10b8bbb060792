using System;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Presentation helpers for the default-focus rendering. The stored row keeps the
/// identity-bound <c>focusKey</c>; only user-facing text uses the friendly label.
/// Pure, no IO: safe for any layer to call.
/// </summary>
public static class DefaultFocusDisplay
{
    /// <summary>Friendly label rendered in place of the <c>_default</c> sentinel.</summary>
    public const string DefaultLabel = "Default";

    /// <summary>
    /// True for the shared <c>_default</c> sentinel AND its identity-bound normalized
    /// form (<c>_default:{storageUserKey}</c>).
    /// </summary>
    public static bool IsDefault(string? focusKey) =>
        !string.IsNullOrEmpty(focusKey)
        && (string.Equals(focusKey, "_default", StringComparison.Ordinal)
            || focusKey.StartsWith("_default:", StringComparison.Ordinal));

    /// <summary>Friendly focus name: <see cref="DefaultLabel"/> for the sentinel family,
    /// the key unchanged otherwise. <c>null</c> maps to empty.</summary>
    public static string Friendly(string? focusKey) =>
        IsDefault(focusKey) ? DefaultLabel : focusKey ?? string.Empty;
}
