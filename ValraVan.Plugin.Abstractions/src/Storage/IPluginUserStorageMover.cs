namespace ValraVan.Plugin.Abstractions.Storage;

/// <summary>
/// Moves per-user documents a plugin owns from previous user ids to the user's
/// current id, within the given tenant. Counterpart of
/// <see cref="IPluginTenantStorageMover"/> for the user axis.
/// </summary>
public interface IPluginUserStorageMover
{
    /// <summary>Plugin key of the mover.</summary>
    string PluginKey { get; }

    /// <summary>
    /// Rewrites per-user docs owned by any id in <paramref name="previousUserIds"/> in
    /// <paramref name="tenantId"/> to <paramref name="userId"/> (the retained account).
    /// Returns the count moved.
    /// </summary>
    Task<int> MoveAsync(IReadOnlyCollection<string> previousUserIds, string userId, string tenantId, CancellationToken cancellationToken = default);
}
