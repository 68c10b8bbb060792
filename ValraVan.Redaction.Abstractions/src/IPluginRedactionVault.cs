namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Plugin-facing vault interface — no pluginKey parameter.
/// </summary>
public interface IPluginRedactionVault
{
    /// <summary>
    /// The host supplies the plugin identity, so a plugin cannot name another plugin's partition.
    /// </summary>
    ValueTask<string> TokenizeAsync(string value, string category, CancellationToken ct = default);

    ValueTask<SensitiveString> ResolveAsync(string token, CancellationToken ct = default);
}
