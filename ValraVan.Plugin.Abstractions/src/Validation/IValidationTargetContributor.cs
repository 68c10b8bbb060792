namespace ValraVan.Plugin.Abstractions.Validation;

/// <summary>
/// A plugin-implemented contributor of validation targets.
/// </summary>
public interface IValidationTargetContributor
{
    /// <summary>Owning plugin key.</summary>
    string PluginKey { get; }

    /// <summary>Key of the contributor's lifecycle adapter.</summary>
    string LifecycleAdapterKey { get; }

    /// <summary>Typed vocabulary the rules may reference.</summary>
    Task<ValidationContextSchema> GetContextSchemaAsync(string tenantId, CancellationToken ct = default);

    /// <summary>Per-entity rule editor targets.</summary>
    Task<IReadOnlyList<ValidationTarget>> GetTargetsAsync(string tenantId, CancellationToken ct = default);

    /// <summary>The field/attribute values of one entity.</summary>
    Task<IReadOnlyDictionary<string, object>> BuildContextAsync(string tenantId, Guid entityId, CancellationToken ct = default);

    /// <summary>Entity keys eligible for calibration sampling.</summary>
    Task<IReadOnlyList<Guid>> EnumerateEntityIdsAsync(string tenantId, int limit, CancellationToken ct = default);
}
