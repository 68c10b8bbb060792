namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Overwrite semantics: each present key overwrites; an empty-string value explicitly clears
/// a secret. Absent keys are left unchanged.
/// Plaintext exists only in this request and inside the service.
/// </summary>
public sealed record UiSaveCredentialsRequest(
    string PluginKey,
    Dictionary<string, string> Values);
