/*
 * Wraps a token as a [gf-thread:...] tag for comment text and extracts the first such token back
 * out; blank input yields null both ways.
 */
using System.Text.RegularExpressions;

namespace ValraVan.Plugin.GitHub;

/// <summary>
/// Hidden ValraVan thread token embedded in GitHub comment bodies.
/// </summary>
internal static class GitHubThreadMarker
{
    private static readonly Regex Pattern = new Regex(@"\[gf-thread:([^\]]+)\]", RegexOptions.Compiled);

    public static string? Wrap(string? token)
        => string.IsNullOrWhiteSpace(token) ? null : $"[gf-thread:{token}]";

    public static string? Extract(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = Pattern.Match(text);
        return m.Success ? m.Groups[1].Value : null;
    }
}
