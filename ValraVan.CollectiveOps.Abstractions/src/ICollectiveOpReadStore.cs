using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// The primary checklist read model (§6.3, decision point 7) — the ONLY thing an agent needs for the
/// primary checklist at any table. There is no Mongo collection per group and no per-viewer
/// materialization (decision point 13) — this table roll-forward into Snowflake DIM/FACT is the FACT
/// substrate (decision point 12), NOT a Mongo fork. The in-memory implementation is
/// <c>InMemoryCollectiveOpReadStore</c>.
/// </summary>
public interface ICollectiveOpReadStore
{
    /// <summary>Roll forward every event a transaction appended (§6.3 — projections consume the FULL
    /// unfiltered per-tenant stream; a filtered subscription would silently drop projected state).</summary>
    Task ApplyAsync(IReadOnlyList<IDomainEvent> events, CancellationToken ct = default);

    /// <summary>The read-model row for one operation, or <c>null</c> when unknown.</summary>
    Task<CollectiveOpSummary?> GetAsync(string operationId, CancellationToken ct = default);

    /// <summary>List operations for a tenant — the primary query (§6.3 contract, decision point 13).
    /// Summaries only (headers + per-member status/version tokens); the §6.8 predicate-batch repair read
    /// is a SEPARATE, explicit path (<see cref="ListNeedingSweepAsync"/>) that must NOT leak into list
    /// responses. Empty for an unknown tenant.</summary>
    Task<IReadOnlyList<CollectiveOpSummary>> ListAsync(string tenantId, CancellationToken ct = default);

    /// <summary>The explicit, separate sweep/repair read (DERIVATION.md §6.8) — NOT part of the agent
    /// list surface. One entry per public predicate-batch operation still collecting (or verifying),
    /// carrying the BATCH-normalized trigger facts the predicate scan needs; empty when none. Only the
    /// background sweep / an operator repair worker calls this — an agent must never infer eligibility
    /// without confirmed trigger evaluation.</summary>
    Task<IReadOnlyList<CollectiveOpSweepCandidate>> ListNeedingSweepAsync(string tenantId, CancellationToken ct = default);
}
