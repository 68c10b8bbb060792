namespace ValraVan.Plugin.Abstractions.Storage;

public interface IPluginTenantStorageMover
{
    /// <summary>
    /// Moves all documents/files associated with the specified old tenant ID to the new tenant ID.
    /// Returns the number of updated records.
    /// </summary>
    Task<int> MoveAsync(string oldTenantId, string newTenantId, CancellationToken cancellationToken = default);
}
