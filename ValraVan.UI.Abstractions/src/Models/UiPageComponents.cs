namespace ValraVan.UI.Abstractions.Models;

/// <summary>UI copy of a plugin page component: the shared key, data binding and children every
/// component carries. Renderers are picked by the concrete type.</summary>
public abstract record UiPageComponent
{
    /// <summary>Component key, unique within the page.</summary>
    public string? Key { get; init; }

    /// <summary>Nested components, rendered in order.</summary>
    public List<UiPageComponent> Children { get; init; } = [];

    /// <summary>Plugin operation the component loads its data from.</summary>
    public string? DataSource { get; init; }

    /// <summary>Context key whose value is passed to the data source.</summary>
    public string? DataSourceParam { get; init; }

    /// <summary>Components (or the save operation, for editors) refreshed after an action.</summary>
    public string? RefreshTargets { get; init; }
}

/// <summary>A titled container for child components.</summary>
public record UiPanelComponent : UiPageComponent
{
    public string? Title { get; init; }
}

/// <summary>A row of counters.</summary>
public record UiStatsBarComponent : UiPageComponent
{
    public required List<UiStatsField> Fields { get; init; }
}

/// <summary>One counter: the row field it counts and the value it matches.</summary>
public record UiStatsField
{
    public required string Field { get; init; }
    public required string Value { get; init; }
    public string? Color { get; init; }
    public string? Label { get; init; }
}

/// <summary>A data grid with optional row actions.</summary>
public record UiGridComponent : UiPageComponent
{
    public required List<UiGridColumn> Columns { get; init; }
    public List<UiActionDefinition>? Actions { get; init; }
}

/// <summary>One grid column.</summary>
public record UiGridColumn
{
    public required string Field { get; init; }
    public string? Title { get; init; }
    public string? Display { get; init; }
}

/// <summary>A detail view of the selected item, in sections.</summary>
public record UiDetailComponent : UiPageComponent
{
    public required List<UiDetailSection> Sections { get; init; }
    public List<UiActionDefinition>? Actions { get; init; }
}

/// <summary>One detail section: several fields, or one field shown in a given display.</summary>
public record UiDetailSection
{
    public required string Title { get; init; }
    public required string Display { get; init; }
    public List<string>? Fields { get; init; }
    public string? Field { get; init; }
}

/// <summary>A multi-step dialog opened by an action.</summary>
public record UiDialogComponent : UiPageComponent
{
    public required string Title { get; init; }
    public required List<UiDialogStep> Steps { get; init; }
}

/// <summary>One dialog step: its form, the operation it submits to, and when it is entered.</summary>
public record UiDialogStep
{
    public List<UiFormField> Fields { get; init; } = [];
    public string? Operation { get; init; }
    public string? SubmitLabel { get; init; }
    public string? Condition { get; init; }
    public string? Message { get; init; }
    public List<string>? CarryForward { get; init; }
}

/// <summary>One form field of a dialog step.</summary>
public record UiFormField
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string Type { get; init; } = "text";
    public bool Required { get; init; }
    public List<string>? Options { get; init; }
    public string? OptionsSource { get; init; }
}

/// <summary>A button on a grid row or detail view: runs an operation or opens a dialog.</summary>
public record UiActionDefinition
{
    public required string Label { get; init; }
    public string? Icon { get; init; }
    public string? Operation { get; init; }
    public string? Param { get; init; }
    public string? ParamKey { get; init; }
    public string? Dialog { get; init; }
    public string? Confirm { get; init; }
    public List<string>? Scopes { get; init; }
    public string? Color { get; init; }
    public string? ShowWhen { get; init; }
}
