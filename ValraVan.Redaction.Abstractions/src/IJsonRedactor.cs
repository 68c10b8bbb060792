using System.Text.Json;

namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// JSON redactor that applies a plugin's redaction rules to a document.
/// </summary>
public interface IJsonRedactor
{
    /// <summary>
    /// The rules are passed in by the caller; pluginKey identifies the plugin whose rules they are.
    /// </summary>
    JsonDocument Redact(JsonDocument input, string pluginKey, IReadOnlyList<RedactionRule> rules);
}
