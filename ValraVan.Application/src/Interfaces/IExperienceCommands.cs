using ValraVan.Application.DTOs;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for experience write operations.
/// </summary>
#pragma warning disable S1133
public interface IExperienceCommands
{
    /// <summary>
    /// Creates a new experience with vector embedding generation.
    /// </summary>
    Task<Result<ExperienceDto>> CreateExperienceAsync(CreateExperienceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous embed-at-ingest path for automated producers that need the
    /// row recallable in the same request.
    /// On any embedding failure the Qdrant point is deleted, the row stays
    /// durable at Undispatched, and the final status rides in the result's Message.
    /// </summary>
    Task<Result<ExperienceDto>> CreateExperienceWithEmbeddingAsync(CreateExperienceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing experience and regenerates its embedding.
    /// </summary>
    Task<Result<ExperienceDto>> UpdateExperienceAsync(string id, UpdateExperienceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a recall event for an experience.
    /// </summary>
    Task<Result> RecordRecallAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records feedback for an experience, adjusting strength accordingly.
    /// </summary>
    Task<Result> RecordFeedbackAsync(string id, bool isPositive, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an experience. Idempotent: a missing row is still removed from the
    /// named vector collection, and a deletion that
    /// leaves a point that cannot be removed back is reported as such.
    /// </summary>
    Task<ExperienceDeletionOutcome> DeleteExperienceAsync(string id, CancellationToken cancellationToken = default);
}
#pragma warning restore S1133
