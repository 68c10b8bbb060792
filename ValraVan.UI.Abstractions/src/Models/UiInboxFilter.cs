/*
 * Holds inbox query filter values as init-only properties, fixed once the object is built; it has
 * no logic of its own.
 */
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Filter options for an inbox query in the UI.
/// </summary>
public sealed class UiInboxFilter
{
    public string Status { get; init; }
    public string Priority { get; init; }
    public string ContentType { get; init; }
    public string Source { get; init; }
    public string Kind { get; init; }
    public string CanonicalTag { get; init; }
    public string Query { get; init; }
    public string Rows { get; init; }
    public bool LatestPerThread { get; init; }
    /// <summary>
    /// Only this list and Expression are declared nullable.
    /// </summary>
    public IReadOnlyList<string>? ExcludeContentTypes { get; init; }
    public string? Expression { get; init; }
}
