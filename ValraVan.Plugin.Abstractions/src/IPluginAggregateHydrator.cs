using ValraVan.Domain.ValueObjects;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// A plugin that knows how to enrich a vendor-side aggregate from its
/// vendor-side event record implements this interface AND is registered in
/// DI.
///
/// <para>Idempotency is the implementation's responsibility: calls may
/// arrive more than once. Implementations should make the hydration
/// safe to re-run (e.g. "SET FIELD x = value WHERE x IS NULL" rather than
/// "always overwrite").</para>
/// </summary>
public interface IPluginAggregateHydrator
{
    /// <summary>
    /// Stable identifier of the implementing plugin (e.g. "core-jira",
    /// "core-confluence").
    /// </summary>
    string PluginKey { get; }

    /// <summary>
    /// Resource types this hydrator handles.
    /// </summary>
    IReadOnlySet<string> ResourceTypes { get; }

    /// <summary>
    /// Enrich the platform's projection of the aggregate from the
    /// vendor's record.
    /// </summary>
    Task<HydrationResult> HydrateAsync(
        string tenantId,
        string resourceType,
        string externalId,
        CancellationToken ct);
}
