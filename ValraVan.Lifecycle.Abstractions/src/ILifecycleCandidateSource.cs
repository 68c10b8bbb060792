namespace ValraVan.Lifecycle.Abstractions;

/// <summary>Loads the candidates for a scheme within a tenant.</summary>
public interface ILifecycleCandidateSource
{
    /// <summary>
    /// Reads candidates for one tenant only, using the given scheme.
    /// </summary>
    Task<IReadOnlyList<ElectionCandidate>> GetCandidatesAsync(
        LifecycleScheme scheme, string tenantId, CancellationToken ct = default);
}
