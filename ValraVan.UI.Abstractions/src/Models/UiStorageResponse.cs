/*
 * Immutable records listing configured storage systems by type, provider and status.
 */
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Nothing here ties the configured count to the list's length.
    /// </summary>
    public record UiStorageResponse(
        int StorageSystemsConfigured,
        IReadOnlyList<UiStorageSystemInfo> StorageSystems
    );

    public record UiStorageSystemInfo(
        string Type,
        string Provider,
        string Status
    );
}
