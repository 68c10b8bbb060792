namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// A declared field-level rule: mask/redact the property at
/// <see cref="PropertyPath"/> on messages from <see cref="PluginKey"/>.
/// </summary>
public record RedactionRule(string PluginKey, string PropertyPath, RedactionKind Kind, string Category);
