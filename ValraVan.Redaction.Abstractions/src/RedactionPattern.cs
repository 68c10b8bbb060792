using System.Text.RegularExpressions;

namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// A value-detection pattern that scans free text for a given secret shape (API
/// keys, tokens, JWTs, home-directory paths, GUIDs …).
/// </summary>
public record RedactionPattern(
    string Category,
    string PluginKey,
    Regex Pattern,
    string Description);
