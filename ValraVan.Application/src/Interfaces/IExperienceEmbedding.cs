using ValraVan.Application.Abstractions;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Embedding recovery for experiences whose Qdrant point was lost:
/// eager create-time embedding leaves
/// ProcessingStatus.Undispatched rows behind on embedding failure, and
/// pre-embedding / v0 rows carry a base64 FloatArray string rather than a
/// positional float[1536]. The rows stay as durable semantic corpus and these
/// sweeps — an explicit operator endpoint plus a deferred Hangfire job — embed
/// them into ValraVan.Experiences.
/// </summary>
public interface IExperienceEmbedding
{
    /// <summary>
    /// Re-embed every non-deleted experience into Qdrant, advancing a per-run
    /// checkpoint so a transient embedding/Qdrant outage resumes where it stopped
    /// instead of restarting from page 1. Resumes from the persisted
    /// checkpoint, or from <paramref name="startPage"/> when no checkpoint exists
    /// (compat); a complete run resets the checkpoint. Upsert-by-id makes replaying an
    /// already-embedded page a no-op.
    /// </summary>
    /// <param name="batchSize">Page size (1–200).</param>
    /// <param name="maxTotal">Stop after this many rows this run; 0 = unbounded.</param>
    /// <param name="startPage">1-based page to start a fresh/reset run from when there is no checkpoint.</param>
    /// <param name="progress">
    /// Optional (page, embedded, failed) callback reporting the checkpoint advanced to after each
    /// fetched page — the portal's long-running regeneration activity feed.
    /// </param>
    Task<EmbeddingSweepResult> ReEmbedAllAsync(int batchSize = 50, int maxTotal = 0, int startPage = 1, Action<int, int, int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Embed only rows still at ProcessingStatus.Undispatched — the cheaper ongoing
    /// sweep; ids already in VectorId were embedded and stay untouched. The
    /// <paramref name="progress"/> callback mirrors <see cref="ReEmbedAllAsync"/>'s.
    /// </summary>
    Task<EmbeddingSweepResult> EmbedUnembeddedAsync(int batchSize = 50, int maxTotal = 0, Action<int, int, int>? progress = null, CancellationToken cancellationToken = default);
}
