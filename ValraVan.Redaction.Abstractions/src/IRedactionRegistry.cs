namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Runtime catalog of redaction rules and patterns.
/// </summary>
public interface IRedactionRegistry
{
    void RegisterPattern(string pluginKey, RedactionPattern pattern);
    /// <summary>
    /// Each rule is tied to a plugin so that ClearPlugin can remove it later.
    /// </summary>
    void RegisterProperty(string pluginKey, string jsonPropertyPath, RedactionKind kind, string category);

    /// <summary>
    /// Patterns are looked up by category, not by plugin.
    /// </summary>
    IReadOnlyList<RedactionPattern> GetPatterns(string category);
    IReadOnlyList<RedactionRule> GetRulesForPlugin(string pluginKey);

    /// <summary>
    /// Removes all patterns and rules belonging to a plugin.
    /// </summary>
    void ClearPlugin(string pluginKey);
}
