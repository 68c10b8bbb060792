/*
 * Declares a grid page component: a required list of columns, each bound to a required field, plus
 * optional actions.
 */
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

public record GridComponent : PageComponent
{
    public required List<GridColumn> Columns { get; init; }
    public List<ActionDefinition>? Actions { get; init; }
}

public record GridColumn
{
    public required string Field { get; init; }
    public string? Title { get; init; }
    public string? Display { get; init; }
}
