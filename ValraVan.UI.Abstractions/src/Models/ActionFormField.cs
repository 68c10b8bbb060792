namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// One field of an action's input form: the form only needs to render a
/// typed control and emit a best-effort value.
/// </summary>
/// <param name="Name">The field's name (the key the JSON object is keyed by).</param>
/// <param name="JsonType">The field's JSON type name.</param>
/// <param name="Required">True when the field must be filled in.</param>
public sealed record ActionFormField(string Name, string JsonType, bool Required);
