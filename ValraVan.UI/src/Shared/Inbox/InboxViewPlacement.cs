using System.Text.RegularExpressions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>Where a saved view sits in the inbox filter tree.</summary>
public static partial class InboxViewPlacement
{
    /// <summary>
    /// The one source a view is scoped to: its Source facet, else a top-level
    /// <c>source == "x"</c> condition of its expression (outside any ||); null when it spans sources.
    /// </summary>
    public static string? SourceOf(UiInboxViewFilter? filter)
    {
        if (filter is null) return null;
        if (!string.IsNullOrWhiteSpace(filter.Source)) return filter.Source.Trim();
        if (string.IsNullOrWhiteSpace(filter.Expression) || filter.Expression.Contains("||")) return null;
        var m = SourceCondition().Match(filter.Expression);
        return m.Success ? m.Groups[1].Value : null;
    }

    [GeneratedRegex("""(?:^|&&)\s*source\s*==\s*"([^"\\]+)"\s*(?=&&|$)""", RegexOptions.IgnoreCase)]
    private static partial Regex SourceCondition();
}
