namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Execution-scoped idempotency guard for external workflow operation calls.
/// </summary>
public interface IWorkflowOperationIdempotencyStore
{
    /// <summary>
    /// True only for the caller that claims the key; the ttl bounds how long a claim blocks
    /// duplicates.
    /// </summary>
    Task<bool> TryClaimAsync(
        string key,
        TimeSpan ttl,
        CancellationToken ct = default);

    /// <summary>
    /// Releasing drops the claim so the same operation call can be claimed again.
    /// </summary>
    Task ReleaseAsync(
        string key,
        CancellationToken ct = default);
}
