namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Vault interface with pluginKey required on every method.
/// The plugin-facing surface (IPluginRedactionVault) does not expose pluginKey.
/// </summary>
public interface IRedactionVault
{
    /// <summary>
    /// pluginKey selects the partition, and ClearPartitionAsync removes tokens by that same key.
    /// </summary>
    ValueTask<string> TokenizeAsync(string value, string category, string pluginKey, CancellationToken ct = default);
    ValueTask<SensitiveString> ResolveAsync(string token, string pluginKey, CancellationToken ct = default);
    /// <summary>
    /// This takes no pluginKey, so it only inspects the text itself.
    /// </summary>
    bool ContainsTokens(string text);
    ValueTask ClearPartitionAsync(string pluginKey, CancellationToken ct = default);
}
