/*
 * Indexes lifecycle adapters by their AdapterKey once at construction and then returns them by
 * key. For an unknown key it either throws or reports failure, depending on the method called.
 */
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// Resolves entity-type lifecycle adapters by their adapter key.
/// </summary>
public sealed class EntityLifecycleAdapterRegistry : IEntityLifecycleAdapterRegistry
{
    private readonly Dictionary<string, IEntityLifecycleAdapter> _byKey;

    public EntityLifecycleAdapterRegistry(IEnumerable<IEntityLifecycleAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);

        // Keys are compared ordinally, so they are case-sensitive. A repeated key throws, and the
        // message names both adapter types.
        var map = new Dictionary<string, IEntityLifecycleAdapter>(StringComparer.Ordinal);
        foreach (var a in adapters)
        {
            if (!map.TryAdd(a.AdapterKey, a))
                throw new InvalidOperationException(
                    $"Two lifecycle adapters registered for key '{a.AdapterKey}': {map[a.AdapterKey].GetType().Name} and {a.GetType().Name}.");
        }

        _byKey = map;
    }

    public IEntityLifecycleAdapter Resolve(string adapterKey)
    {
        // Throws KeyNotFoundException for an unknown key. Callers that expect misses can use
        // TryResolve instead.
        if (!_byKey.TryGetValue(adapterKey, out var a))
            throw new KeyNotFoundException($"No lifecycle adapter registered for key '{adapterKey}'.");
        return a;
    }

    /// <summary>
    /// Returns false and leaves adapter null when the key is unknown.
    /// </summary>
    public bool TryResolve(string adapterKey, out IEntityLifecycleAdapter adapter)
        => _byKey.TryGetValue(adapterKey, out adapter!);
}
