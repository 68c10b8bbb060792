using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Task list snapshot for a focus context.</summary>
public sealed class UiFocusTaskListData
{
    /// <summary>
    /// Null and empty both mean no tasks to show.
    /// </summary>
    public List<UiFocusTaskData>? Tasks { get; init; }
}
