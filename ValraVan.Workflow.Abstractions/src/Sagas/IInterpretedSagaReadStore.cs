namespace ValraVan.Workflow.Abstractions.Sagas;

/// <summary>Read-only queries for saga learned-run persistence (operator metrics / UI).</summary>
public interface IInterpretedSagaReadStore
{
    /// <summary>
    /// The limit caps how many rows come back; it defaults to 100.
    /// </summary>
    Task<IReadOnlyList<InterpretedSagaRunRow>> ListAsync(int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no run is stored under the saga id.
    /// </summary>
    Task<InterpretedSagaRunRow?> GetAsync(string sagaId, CancellationToken cancellationToken = default);
}
