using ValraVan.Entities.Abstractions;

namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Host-side contract the lifecycle engine uses on an entity, extending
/// <see cref="IEntityStatusAdapter"/> with a field-editability check.
/// </summary>
public interface IEntityLifecycleAdapter : IEntityStatusAdapter
{
    /// <summary>True if <paramref name="field"/> is editable at
    /// <paramref name="currentStateId"/> in <paramref name="scheme"/>,
    /// false otherwise.</summary>
    bool IsFieldEditable(string currentStateId, string field, LifecycleScheme scheme);
}
