namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Overwrite semantics: for each schema key present in <see cref="Values"/>, the stored
/// triple becomes {key -> (value, scope, queryable)}; entries whose key is not declared are
/// a validation error. Absent keys are left unchanged — this request never deletes.
/// </summary>
public sealed record UiSaveConfigRequest(
    string PluginKey,
    string ConfigScope,
    Dictionary<string, string> Values);
