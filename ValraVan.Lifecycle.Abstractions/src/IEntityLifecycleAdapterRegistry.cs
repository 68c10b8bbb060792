namespace ValraVan.Lifecycle.Abstractions;

/// <summary>Resolves a scheme's <see cref="LifecycleScheme.AdapterKey"/> to a
/// registered <see cref="IEntityLifecycleAdapter"/>.</summary>
public interface IEntityLifecycleAdapterRegistry
{
    /// <summary>
    /// Use TryResolve when a missing adapter key is expected rather than exceptional.
    /// </summary>
    IEntityLifecycleAdapter Resolve(string adapterKey);

    /// <summary>
    /// When this returns false, adapter may be null.
    /// </summary>
    bool TryResolve(string adapterKey, out IEntityLifecycleAdapter? adapter);
}
