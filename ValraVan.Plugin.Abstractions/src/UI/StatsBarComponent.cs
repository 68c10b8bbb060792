/*
 * Declares a stats bar component: a required list of entries, each with a required field and
 * value, and an optional color and label.
 */
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

public record StatsBarComponent : PageComponent
{
    public required List<StatsField> Fields { get; init; }
}

public record StatsField
{
    public required string Field { get; init; }
    public required string Value { get; init; }
    public string? Color { get; init; }
    public string? Label { get; init; }
}
