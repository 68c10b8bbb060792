using ValraVan.Domain.Entities;
using ValraVan.Domain.ValueObjects;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for experience graph operations
/// </summary>
#pragma warning disable S1133
public interface IExperienceGraphService
{
    /// <summary>
    /// Creates a hard link between two experiences
    /// </summary>
    Task<ExperienceGraphLink> CreateHardLinkAsync(string sourceId, string targetId, string relationship, bool bidirectional = true, string? reason = null, string createdBy = "system", CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets graph node data for an experience (includes graph connection metadata)
    /// </summary>
    Task<ExperienceGraphNode?> GetGraphNodeAsync(string experienceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Traverses the graph starting from an experience
    /// </summary>
    Task<List<ExperienceGraphNode>> TraverseGraphAsync(string experienceId, int maxHops = 2, int limit = 50, GraphLinkType? minLinkType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a link by ID
    /// </summary>
    Task RemoveLinkAsync(string linkId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Computes soft links for an experience based on embedding similarity
    /// </summary>
    Task<List<ExperienceGraphLink>> ComputeSoftLinksAsync(string experienceId, int topK = 20, double maxDistance = 0.35, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recomputes soft links for all experiences in batches
    /// </summary>
    Task<int> ComputeAllSoftLinksAsync(int batchSize = 50, double maxDistance = 0.35, CancellationToken cancellationToken = default);

    /// <summary>
    /// Computes strong links for an experience based on tag overlap (Jaccard similarity)
    /// </summary>
    Task<List<ExperienceGraphLink>> ComputeStrongLinksAsync(string experienceId, double minTagOverlap = 0.3, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recomputes strong links for all experiences in batches
    /// </summary>
    Task<int> ComputeAllStrongLinksAsync(int batchSize = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts tags from an experience and updates its graph node's MemoryTags field
    /// </summary>
    Task<List<string>> ExtractTagsAsync(string experienceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts tags for all experiences in batches
    /// </summary>
    Task<int> ExtractAllTagsAsync(int batchSize = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets graph statistics
    /// </summary>
    Task<GraphStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a successful computation run
    /// </summary>
    Task RecordComputationRunAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets count of experiences in the recompute queue
    /// </summary>
    Task<long> GetRecomputeQueueLengthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets total count of experiences
    /// </summary>
    Task<long> GetExperienceCountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets experiences that need graph recomputation
    /// </summary>
    Task<List<string>> GetExperiencesNeedingRecomputationAsync(int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks an experience for graph recomputation
    /// </summary>
    Task MarkForRecomputationAsync(string experienceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks every experience in the corpus for graph recomputation so the next
    /// detached DiscoverSoftLinks run re-derives the whole node map from the
    /// current kind partition. Idempotent.
    /// </summary>
    /// <returns>How many experiences were enqueued.</returns>
    Task<int> MarkAllForSoftLinkRecomputeAsync(CancellationToken cancellationToken = default);
}
#pragma warning restore S1133
