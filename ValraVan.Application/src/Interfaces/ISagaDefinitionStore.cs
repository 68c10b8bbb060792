using ValraVan.Application.Plugins;
using ValraVan.Domain.Entities;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// The declarative saga catalog. A trigger is declared once,
/// globally: tenant flows only BIND to a saga id. This store is the lookup surface that
/// CatalogLoader populates at plugin start (manifest-declared triggers, tenantId == "") and
/// that the native-agent flow calls populate at each checkpoint (the agent IS a saga).
/// </summary>
public interface ISagaDefinitionStore
{
    /// <summary>Insert or replace a definition (upsert on tenant_id + saga_id).</summary>
    Task UpsertAsync(SagaDefinitionRecord definition, CancellationToken ct = default);

    /// <summary>The authored definitions for a tenant, including sagas whose trigger is
    /// global (tenant_id = ""), registered by plugins or native-agent flows.</summary>
    Task<IReadOnlyList<SagaDefinitionRecord>> ListAsync(string tenantId, CancellationToken ct = default);

    /// <summary>
    /// One saga descriptor. <paramref name="version"/> null returns the latest known version
    /// — the unpinned bind the catalog reconciler uses to follow tracked sagas.
    /// </summary>
    Task<SagaDefinitionRecord?> GetAsync(string tenantId, string sagaId, int? version = null, CancellationToken ct = default);
}
