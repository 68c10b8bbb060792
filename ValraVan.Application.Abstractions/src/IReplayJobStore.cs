/*
 * Replay jobs are held as string field maps by job id; the TTL is given only at creation, and
 * single fields can be read or incremented by a long delta.
 */
namespace ValraVan.Application.Abstractions;

public interface IReplayJobStore
{
    Task CreateJobAsync(string jobId, Dictionary<string, string> fields, TimeSpan ttl, CancellationToken ct = default);
    Task UpdateFieldsAsync(string jobId, Dictionary<string, string> fields, CancellationToken ct = default);
    Task<Dictionary<string, string>> GetJobAsync(string jobId, CancellationToken ct = default);
    Task<bool> ExistsAsync(string jobId, CancellationToken ct = default);
    /// <summary>
    /// Takes a limit on how many jobs to list.
    /// </summary>
    Task<IReadOnlyList<Dictionary<string, string>>> ListJobsAsync(int limit, CancellationToken ct = default);
    Task<long> IncrementFieldAsync(string jobId, string field, long delta, CancellationToken ct = default);
    Task<string> GetFieldAsync(string jobId, string field, CancellationToken ct = default);
}
