namespace ValraVan.Workflow.Application;

/// <summary>Durable store of suspended workflow fibers, keyed by their resume request id.</summary>
public interface ISuspensionStore
{
    /// <summary>Saves the record, replacing any record with the same request id.</summary>
    Task SaveAsync(SuspensionRecord record, CancellationToken ct = default);

    /// <summary>The record for <paramref name="requestId"/>, or null when none is stored.</summary>
    Task<SuspensionRecord?> GetAsync(string requestId, CancellationToken ct = default);

    /// <summary>Removes the record; an absent request id is a no-op.</summary>
    Task DeleteAsync(string requestId, CancellationToken ct = default);

    /// <summary>Every stored suspension, for the expiry/child-completion sweep.</summary>
    Task<IReadOnlyList<SuspensionRecord>> ListPendingAsync(CancellationToken ct = default);
}
