namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Represents a structured editor component in the UI.
/// </summary>
public record UiStructuredEditorComponent : UiPageComponent
{
}
