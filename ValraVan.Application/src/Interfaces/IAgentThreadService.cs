using ValraVan.Application.DTOs;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for agent thread context management
/// Handles thread creation, tracking, summarization, and lifecycle
/// </summary>
public interface IAgentThreadService
{
    /// <summary>
    /// Gets or creates a thread based on the provided request
    /// </summary>
    /// <param name="request">Thread creation/retrieval parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Thread information</returns>
    Task<ThreadDto> GetOrCreateThreadAsync(GetOrCreateThreadRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets thread details by ID
    /// </summary>
    Task<Result<ThreadDetailDto>> GetThreadAsync(string threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds or updates a change in a thread
    /// </summary>
    Task<Result<ThreadDto>> UpsertChangeAsync(UpsertThreadChangeRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches threads by keywords or ChangeHash
    /// </summary>
    Task<PagedResult<ThreadDto>> SearchThreadsAsync(SearchThreadsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all active threads
    /// </summary>
    Task<List<ThreadDto>> GetActiveThreadsAsync(string? projectPath = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates summary for a thread
    /// </summary>
    Task<Result<SummarizeThreadResult>> SummarizeThreadAsync(SummarizeThreadRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Links an experience to a thread
    /// </summary>
    Task<Result> LinkExperienceAsync(string threadId, string experienceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes a thread
    /// </summary>
    Task<Result> CloseThreadAsync(string threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process auto-summarization for threads that exceed operation threshold
    /// </summary>
    Task<int> ProcessAutoSummarizationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets threads pending summarization (reached threshold without summary)
    /// </summary>
    Task<List<string>> GetThreadsPendingSummarizationAsync(CancellationToken cancellationToken = default);
}
