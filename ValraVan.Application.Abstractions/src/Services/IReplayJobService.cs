namespace ValraVan.Application.Abstractions.Services;

public interface IReplayJobService
{
    /// <summary>
    /// The user id recorded here is the one progress updates are checked against.
    /// </summary>
    Task<ReplayJobResponse> StartAsync(ReplayRequest request, string userId, CancellationToken ct);
    /// <summary>
    /// Null when no job has that id.
    /// </summary>
    Task<ReplayJobStatus?> GetStatusAsync(string jobId, CancellationToken ct);
    Task<IReadOnlyList<ReplayJobSummary>> ListAsync(int limit, CancellationToken ct);
    /// <summary>
    /// Progress is accepted only from the owning user; see ReplayProgressResult for the outcomes.
    /// </summary>
    Task<ReplayProgressResult> UpdateProgressAsync(string jobId, string userId, ReplayProgressUpdate update, CancellationToken ct);
    /// <summary>
    /// Returns whether a job was cancelled.
    /// </summary>
    Task<bool> CancelAsync(string jobId, CancellationToken ct);
}

/// <summary>Outcome of a replay-progress write (MCP replay_update_progress).</summary>
public enum ReplayProgressResult
{
    /// <summary>Progress recorded.</summary>
    Updated,

    /// <summary>No job with that id, or a job whose terminal result was already stored.</summary>
    NotFound,

    /// <summary>Job exists but is owned by a different user.</summary>
    Forbidden,
}
