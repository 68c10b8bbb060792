namespace Dispatch;

/// <summary>
/// Ordering precedence used when the same service has been discovered by more than one
/// registration pathway — for example an explicit
/// <see cref="MediatorBuilder.AddHandler{THandler}()"/> call <em>and</em>
/// <see cref="MediatorBuilder.AssembliesFromAssemblyOf{T}(ScanPriority)"/>. The most derived
/// pathway wins the ordering position while the set of registered services stays unique.
/// </summary>
public enum ScanPriority
{
    /// <summary>Specificity 0 — the most derived pathway; wins ordering over other pathways.</summary>
    Default,

    /// <summary>Specificity 1 — used by <see cref="IMediatorConfiguration"/> entries to force overrides.</summary>
    Override,
}
