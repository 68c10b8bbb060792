/*
 * Implements IExperienceService by forwarding each call to the command, query or embedding
 * service, giving callers one entry point while the work stays split. Most members return the
 * inner call's task unchanged. CreateExperienceWithEmbeddingAsync is the one member with its own
 * logic, and it chains the services. The command service creates the record and the repository
 * reloads it as a domain aggregate. The embedding service then embeds it, and the repository saves
 * it again before it is mapped back to a DTO.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Repositories;

namespace ValraVan.Application.Services;

/// <summary>
/// Thin facade over ExperienceCommandService, ExperienceQueryService, and ExperienceEmbeddingService.
/// Delegates all operations to the split services.
/// </summary>
public class ExperienceService : IExperienceService
{
    private readonly ExperienceCommandService _commandService;
    private readonly ExperienceQueryService _queryService;
    private readonly ExperienceEmbeddingService _embeddingService;
    /// <summary>
    /// Used only by CreateExperienceWithEmbeddingAsync, which needs the domain aggregate rather
    /// than the DTO the command service returns.
    /// </summary>
    private readonly IExperienceRepository _experienceRepository;

    public ExperienceService(
        ExperienceCommandService commandService,
        ExperienceQueryService queryService,
        ExperienceEmbeddingService embeddingService,
        IExperienceRepository experienceRepository)
    {
        _commandService = commandService;
        _queryService = queryService;
        _embeddingService = embeddingService;
        _experienceRepository = experienceRepository;
    }

    // ==================== Create ====================

    public async Task<ValraVan.SharedKernel.Result<ExperienceDto>> CreateExperienceAsync(
        CreateExperienceRequest request,
        CancellationToken cancellationToken = default)
    {
        return await _commandService.CreateExperienceAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ValraVan.SharedKernel.Result<ExperienceDto>> CreateExperienceWithEmbeddingAsync(
        CreateExperienceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Creation runs first and completes on its own. If a later step fails or throws, the
        // experience stays stored without an embedding.
        var createResult = await _commandService.CreateExperienceAsync(request, cancellationToken).ConfigureAwait(false);
        // A failed create is returned unchanged, so no reload or embedding is attempted for
        // rejected input.
        if (createResult.IsFailure) return createResult;

        var dto = createResult.Value;
        // Reloads the aggregate because the embedding service works on the domain entity. The id
        // is taken as non-null whenever the create succeeded.
        var experience = await _experienceRepository.GetByIdAsync(dto.Id!, cancellationToken).ConfigureAwait(false);
        if (experience is null)
        {
            // Reached only if the record cannot be found right after a successful create. It is
            // reported as an internal error even though the record was stored.
            return ValraVan.SharedKernel.Result<ExperienceDto>.Failure(
                ValraVan.SharedKernel.Error.Internal($"Experience {dto.Id!} was created but could not be retrieved"));
        }

        // Nothing is read back from this call. An exception thrown here propagates and skips the
        // save below.
        await _embeddingService.EmbedExperienceAsync(experience, cancellationToken).ConfigureAwait(false);

        // Persist updated IsEmbedded state and re-map
        await _experienceRepository.UpdateAsync(experience, cancellationToken).ConfigureAwait(false);

        // Mapped again from the aggregate instead of reusing the create DTO, so the response shows
        // the state after embedding.
        var updatedDto = ExperienceMapper.MapToDto(experience);

        return ValraVan.SharedKernel.Result<ExperienceDto>.Success(updatedDto);
    }

    // ==================== Update ====================

    public async Task<ValraVan.SharedKernel.Result<ExperienceDto>> UpdateExperienceAsync(
        string id,
        UpdateExperienceRequest request,
        CancellationToken cancellationToken = default)
    {
        return await _commandService.UpdateExperienceAsync(id, request, cancellationToken).ConfigureAwait(false);
    }

    // ==================== Get ====================

    public Task<ValraVan.SharedKernel.Result<ExperienceDto>> GetExperienceAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // Returns the query service's task without awaiting it, so this method adds no async state
        // machine. The other plain delegations below work the same way.
        return _queryService.GetExperienceAsync(id, cancellationToken);
    }

    // ==================== SearchSimilar ====================

    public Task<ValraVan.SharedKernel.Result<List<ExperienceSearchResult>>> SearchSimilarAsync(
        string query,
        int limit = 10,
        double scoreThreshold = 0.7,
        string? category = null,
        CancellationToken cancellationToken = default)
    {
        // The defaults declared here apply only to calls made through the class type; calls
        // through the interface use the interface's defaults. In both cases the values are
        // forwarded explicitly.
        return _queryService.SearchSimilarAsync(query, limit, scoreThreshold, category, cancellationToken);
    }

    // ==================== GetByCategory ====================

    public Task<List<ExperienceDto>> GetByCategoryAsync(
        string category,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        return _queryService.GetByCategoryAsync(category, page, pageSize, cancellationToken);
    }

    // ==================== RecordRecall ====================

    public Task<ValraVan.SharedKernel.Result> RecordRecallAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        return _commandService.RecordRecallAsync(id, cancellationToken);
    }

    // ==================== RecordFeedback ====================

    public Task<ValraVan.SharedKernel.Result> RecordFeedbackAsync(
        string id,
        bool isPositive,
        CancellationToken cancellationToken = default)
    {
        // isPositive is passed through as is, and the command service decides which feedback
        // counter it changes.
        return _commandService.RecordFeedbackAsync(id, isPositive, cancellationToken);
    }

    // ==================== Delete ====================

    public Task<ExperienceDeletionOutcome> DeleteExperienceAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // Returns an ExperienceDeletionOutcome rather than a Result, as the command service does.
        return _commandService.DeleteExperienceAsync(id, cancellationToken);
    }

    // ==================== GetTopExperiences ====================

    public Task<List<ExperienceDto>> GetTopExperiencesAsync(
        int limit = 10,
        string? category = null,
        CancellationToken cancellationToken = default)
    {
        // Quality ranking, including the over-fetch of candidates, happens in the query service.
        return _queryService.GetTopExperiencesAsync(limit, category, cancellationToken);
    }

    // ==================== IExperienceEmbedding Delegation ====================

    /// <inheritdoc />
    public Task<EmbeddingSweepResult> ReEmbedAllAsync(
        int batchSize = 50,
        int maxTotal = 0,
        int startPage = 1,
        Action<int, int, int>? progress = null,
        CancellationToken cancellationToken = default)
        => _embeddingService.ReEmbedAllAsync(batchSize, maxTotal, startPage, progress, cancellationToken);

    /// <inheritdoc />
    public Task<EmbeddingSweepResult> EmbedUnembeddedAsync(
        int batchSize = 50,
        int maxTotal = 0,
        Action<int, int, int>? progress = null,
        CancellationToken cancellationToken = default)
        => _embeddingService.EmbedUnembeddedAsync(batchSize, maxTotal, progress, cancellationToken);
}
