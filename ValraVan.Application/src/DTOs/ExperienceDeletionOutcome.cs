namespace ValraVan.Application.DTOs;

/// <summary>
/// What a delete did: whether the experience was found and tombstoned, whether it had an embedding,
/// and which cleanup steps (vector eviction, snapshot removal) completed.
/// </summary>
public sealed record ExperienceDeletionOutcome(
    bool Found,
    bool Tombstoned,
    bool WasEmbedded,
    bool VectorEvicted,
    bool SnapshotDeleted)
{
    /// <summary>No experience had the id; nothing was changed.</summary>
    public static ExperienceDeletionOutcome NotFound { get; } = new(false, false, false, false, false);
}
