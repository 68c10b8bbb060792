using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// A button on a grid or detail: opens <see cref="Dialog"/> or runs <see cref="Operation"/>
/// with the selected item's <see cref="Param"/> value sent as <see cref="ParamKey"/> (or as
/// <see cref="Param"/> when no key is given).
/// </summary>
public record ActionDefinition
{
    public required string Label { get; init; }
    public string? Icon { get; init; }
    public string? Operation { get; init; }
    public string? Param { get; init; }
    public string? ParamKey { get; init; }
    public string? Dialog { get; init; }

    /// <summary>Confirmation text shown before the operation runs.</summary>
    public string? Confirm { get; init; }

    /// <summary>Scopes of which the user needs one to see the action.</summary>
    public List<string>? Scopes { get; init; }
    public string? Color { get; init; }

    /// <summary>"field=value" condition on the selected item.</summary>
    public string? ShowWhen { get; init; }
}

/// <summary>
/// One step of a dialog. A following step is entered only when its <see cref="Condition"/>
/// ("response.x") names a property of the previous step's response.
/// </summary>
public record DialogStep
{
    public List<FormField> Fields { get; init; } = [];
    public string? Operation { get; init; }
    public string? SubmitLabel { get; init; }
    public string? Condition { get; init; }
    public string? Message { get; init; }

    /// <summary>Response properties ("response.x") carried into this step.</summary>
    public List<string>? CarryForward { get; init; }
}
