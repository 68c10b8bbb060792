using System;
using System.Collections.Generic;

namespace ValraVan.UI.Components.Controls;

/// <summary>
/// Pure, framework-agnostic helpers for the searchable select component.
/// </summary>
public static class SearchableSelectFilter
{
    /// <summary>
    /// Returns true when the given label matches the typed query.
    /// An empty or whitespace-only query matches everything; the comparison
    /// is case-insensitive so users do not have to care about capitalisation.
    /// </summary>
    public static bool Matches(string? label, string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // Checked after the query test, so an empty label still matches an empty query but never a
        // non-empty one.
        if (string.IsNullOrEmpty(label))
        {
            return false;
        }

        // The query is trimmed but the label is not, so "  ab " matches label "xaby"; the label's
        // own spaces are part of the text searched.
        return label.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies <see cref="Matches"/> to every item and returns a materialised list.
    /// Returns an empty list when <paramref name="items"/> is <c>null</c>.
    /// </summary>
    public static List<TItem> Filter<TItem>(
        IReadOnlyList<TItem>? items,
        Func<TItem, string?> labelSelector,
        string? query)
    {
        ArgumentNullException.ThrowIfNull(labelSelector);

        var result = new List<TItem>();
        // Null items yield an empty list rather than throwing; a null selector still throws first.
        if (items is null)
        {
            return result;
        }

        // Short-circuits the same rule Matches applies, copying every item without calling the
        // selector.
        if (string.IsNullOrWhiteSpace(query))
        {
            result.AddRange(items);
            return result;
        }

        foreach (TItem item in items)
        {
            if (Matches(labelSelector(item), query))
            {
                result.Add(item);
            }
        }

        return result;
    }
}
