/*
 * A page component pairing a required title with a required list of dialog steps.
 */
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

public record DialogComponent : PageComponent
{
    public required string Title { get; init; }
    public required List<DialogStep> Steps { get; init; }
}
