namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// A single rendered line of a json diff: the verbatim line from each
/// side plus a marker classifying the change.
/// </summary>
public sealed record JsonDiffRow(
    string LeftLine,
    string RightLine,
    JsonDiffMarker Marker);
