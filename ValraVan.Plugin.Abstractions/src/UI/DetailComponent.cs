/*
 * Declares an immutable page component made of a required list of titled sections and an optional
 * list of actions.
 */
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

public record DetailComponent : PageComponent
{
    public required List<DetailSection> Sections { get; init; }
    public List<ActionDefinition>? Actions { get; init; }
}

public record DetailSection
{
    public required string Title { get; init; }
    public required string Display { get; init; }
    public List<string>? Fields { get; init; }
    public string? Field { get; init; }
}
