using ValraVan.Application;
using ValraVan.Domain;

namespace ValraVan.Application.Abstractions.Experience;

/// <summary>
/// Writes an experience with the same build/persist/fan-out protocol as the GraphQL
/// <c>upsertExperience</c> mutation: the ingest upsert service -> typed classification enrichment -> save -> enqueue for
/// recomputation -> fire relationship edges. Every write entry point (the GraphQL
/// mutation, the bridge adapter ingress, and any future caller) goes through this
/// single seam, so the ingest + enrichment protocol exists in exactly one place and
/// the resolver and the adapter cannot drift apart. The classification enrichment —
/// the single highest-value capture step — previously ran on the GraphQL path only.
/// </summary>
public interface IExperienceUpsertGateway
{
    /// <summary>
    /// The single write seam for experiences; adding a write path that skips it lets the enrichment
    /// step drift between callers.
    /// </summary>
    Task<ExperienceUpsertResult> UpsertAsync(ExperienceUpsertRequest request, CancellationToken ct = default);
}
