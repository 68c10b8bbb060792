using System.Text;

namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// Turns a plugin key or operation category into a tool-name segment: characters other than
/// ASCII letters, digits, '_' and '-' become '_'. Used by both the tool registry and its readers,
/// so the names agree.
/// </summary>
public static class PluginToolNameSanitizer
{
    public static string Sanitize(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '_' or '-' ? c : '_');
        return sb.ToString();
    }
}
