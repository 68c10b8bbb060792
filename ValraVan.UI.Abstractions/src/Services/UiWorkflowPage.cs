/*
 * Immutable page of workflow rows, with the total count and the starting offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.UI.Abstractions.Services;

public sealed record UiWorkflowPage(
    IReadOnlyList<UiWorkflowRow> Rows,
    int Total,
    int Offset)
{
    /// <summary>
    /// With Offset 20, 10 rows and Total 35, 30 is less than 35, so HasMore is true.
    /// </summary>
    public bool HasMore => Offset + Rows.Count < Total;
}
