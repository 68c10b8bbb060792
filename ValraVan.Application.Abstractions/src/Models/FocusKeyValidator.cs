using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Validates FocusKey strings to ensure they are safe for use in compound key construction.
/// Uses regex with a fixed pattern (no timeout needed) per project conventions:
/// - ^[a-zA-Z0-9\-_.:]{1,128}\z
/// Allowed: letters, digits, dashes, underscores, dots, colons ONLY.
/// Rejects: NUL bytes, whitespace, control chars, newlines, tabs, encoded variants, leading/trailing whitespace.
/// </summary>
public static partial class FocusKeyValidator
{
    /// <summary>
    /// Error message returned when FocusKey validation fails.
    /// </summary>
    public const string ErrorMessage = "FocusKey must be 1-128 characters using only letters, digits, dashes, underscores, dots, or colons";

    /// <summary>
    /// Regex pattern: valid characters and length constraint (1-128).
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9\-_.:]{1,128}\z")]
    private static partial Regex ValidPattern();

    /// <summary>
    /// Validates a raw FocusKey string against the allowed pattern.
    /// Returns true ONLY if the entire string matches ^[a-zA-Z0-9\-_.:]{1,128}\z
    /// </summary>
    /// <param name="focusKey">The FocusKey string to validate (may be null).</param>
    /// <returns>
    /// True if valid (1-128 chars, only letters/digits/dashes/underscores/dots/colons, no whitespace/control chars);
    /// False if null/empty/whitespace-only, or contains invalid/forbidden characters.
    /// </returns>
    public static bool IsValid([NotNullWhen(true)] string? focusKey)
    {
        // Reject null, empty, and whitespace-only strings
        if (string.IsNullOrWhiteSpace(focusKey))
        {
            // Null must stop here because Regex.IsMatch throws ArgumentNullException on null, and
            // returning false keeps the NotNullWhen(true) promise that a true result means a
            // non-null key. Empty and whitespace-only strings would fail the pattern anyway, since
            // it needs at least one character and allows no whitespace, so for them this only
            // skips the match.
            return false;
        }

        // Match the entire string against the allowed pattern
        return ValidPattern().IsMatch(focusKey);
    }
}
