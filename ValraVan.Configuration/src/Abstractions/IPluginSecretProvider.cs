namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Plugin-facing, read-only secret access. Names are relative to the calling plugin's own
/// secret folder.
/// </summary>
public interface IPluginSecretProvider
{
    Task<T?> GetSecretAsync<T>(string secretName, CancellationToken ct = default) where T : class;

    Task<bool> ExistsAsync(string secretName, CancellationToken ct = default);
}
