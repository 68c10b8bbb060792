namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Persistence/reconstitution seam for the collective-op aggregate — the contextual mirror of
/// engagement's <c>EngagementRepository</c> (VALRAVAN_COLLECTIVEOPS_DERIVATION.md "The Aggregate
/// Boundary" / "Reference Pattern" — this mirror is why the pattern is confirmed, not asserted).
/// <para>
/// The concrete implementation is NOT this interface's concern. v1 is in-memory;
/// Postgres-backed reconstitution is an explicit non-goal. The aggregate buffers domain events the caller forwards to the transactional outbox
/// (<c>IOutboxWriter.WriteAsync(uow.Events)</c>) — collectiveops deliberately reuses
/// engagement's outbox/relay; the same substrate, not a fork (§5).
/// </para>
/// </summary>
public interface ICollectiveOpRepository
{
    /// <summary>Loads (reconstitutes) the operation, or returns <c>null</c> when unknown.</summary>
    Task<CollectiveOperation?> LoadAsync(string operationId, CancellationToken ct = default);

    /// <summary>Persists every event the aggregate buffered since it was loaded.</summary>
    Task SaveAsync(CollectiveOperation operation, CancellationToken ct = default);
}
