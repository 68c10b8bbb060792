namespace ValraVan.Plugin.Abstractions.Operations;

/// <summary>
/// Metadata needed to validate and surface a plugin operation, identified by its `Key`
/// and the name of the plugin that provides it.
/// `OperationCategories` is open (e.g. "Meeting", "Transcription", "Hardware") rather than a
/// frozen enum so plugins can define their own categories.
/// </summary>
public record PluginOperationInfo(
    string Key,
    string PluginName,
    IReadOnlyList<string> OperationCategories);
