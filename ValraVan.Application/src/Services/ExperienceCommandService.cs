/*
 * Performs the write side for experiences: creates them (or updates one in place when EntityKey
 * matches), edits content, records recalls and feedback, and deletes them. Each method loads the
 * aggregate, calls a domain method and saves it back through the repository; create and update
 * first run a FluentValidation validator and return a Validation failure instead of throwing.
 * Creating a child also loads and saves the parent so that the parent records the new child id.
 * Deletion runs in three steps (soft delete, vector eviction, snapshot removal) and reports each
 * step's outcome. Failures in the last two steps are logged, not thrown.
 */
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;
using ValraVan.Domain.Aggregates;
using Microsoft.Extensions.Logging;
using ValraVan.Domain.Repositories;
using FluentValidation;
using ValraVan.Domain.ValueObjects;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Application.Services;

public class ExperienceCommandService
{
    private readonly IVectorStore _vectorStore;
    private readonly IExperienceRepository _experienceRepository;
    private readonly IValidator<CreateExperienceRequest> _createValidator;
    private readonly IValidator<UpdateExperienceRequest> _updateValidator;
    private readonly ILogger<ExperienceCommandService> _logger;
    /// <summary>
    /// Name of the vector store collection whose embeddings are evicted when an experience is
    /// deleted.
    /// </summary>
    private const string VectorCollectionName = "experiences";
    
    public ExperienceCommandService(
        IExperienceRepository experienceRepository,
        IVectorStore vectorStore,
        IValidator<CreateExperienceRequest> createValidator,
        IValidator<UpdateExperienceRequest> updateValidator,
        ILogger<ExperienceCommandService> logger)
    {
        _experienceRepository = experienceRepository;
        _vectorStore = vectorStore;
        _createValidator = createValidator;
        _updateValidator = updateValidator;
        _logger = logger;
    }
    
    /// <summary>
    /// Returns a Validation error whose text is the validator's joined messages. Otherwise it
    /// either updates an experience found by EntityKey or builds and saves a new one.
    /// </summary>
    public async Task<Result<ExperienceDto>> CreateExperienceAsync(CreateExperienceRequest request, CancellationToken cancellationToken = default)
    {
        // Validate request
        var validationResult = await _createValidator.ValidateAsync(request, cancellationToken).ConfigureAwait(false);
        if (!validationResult.IsValid)
        {
            return Result<ExperienceDto>.Failure(
                Error.Validation(validationResult.ToString()));
        }
        
        // Natural-key upsert (only when the caller supplies an EntityKey): a repeated
        // submission with the same EntityKey updates the existing Experience instead of
        // inserting a duplicate. Requests without an EntityKey always create a new one.
        if (!string.IsNullOrWhiteSpace(request.EntityKey))
        {
            var existing = await _experienceRepository.FindByEntityKeyAsync(request.EntityKey, cancellationToken).ConfigureAwait(false);
            // The upsert path updates only content fields and the event narrative. Tags, code
            // example, context, related items, parent, supersedes and attribution in the request
            // are applied only when a new experience is created.
            if (existing is not null)
            {
                // Keep the existing Problem when the request carries none, or when the
                // request's Problem merely repeats the EventNarrative and a Problem already
                // exists. Empty Solution/Outcome likewise keep the existing values.
                var narrativeProblem =
                    string.IsNullOrWhiteSpace(request.Problem) ||
                    (!string.IsNullOrWhiteSpace(existing.Problem) &&
                     string.Equals(request.Problem, request.EventNarrative, StringComparison.Ordinal));
                // Title and Description are always overwritten. For example, if the existing
                // Problem is "Disk full" and the request's Problem equals its EventNarrative under
                // ordinal comparison, "Disk full" is kept. If the existing Problem is blank, the
                // request's Problem is used even though it repeats the narrative.
                existing.UpdateContent(
                    request.Title,
                    request.Description,
                    narrativeProblem ? existing.Problem : request.Problem,
                    string.IsNullOrWhiteSpace(request.Solution) ? existing.Solution : request.Solution,
                    string.IsNullOrWhiteSpace(request.Outcome) ? existing.Outcome : request.Outcome,
                    request.EventNarrative);
                
                // The upsert path persists with UpdateAsync and maps the object returned from it,
                // while the create path below uses SaveAsync.
                var updated = await _experienceRepository.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
                
                _logger.LogInformation(
                    "Upserted experience {ExperienceId} via EntityKey {EntityKey} (no duplicate created)",
                    updated.Id, request.EntityKey);
                
                return Result<ExperienceDto>.Success(ExperienceMapper.MapToDto(updated));
            }
        }

        // Create the experience
        var experience = Experience.Create(
            category: request.Category,
            title: request.Title,
            description: request.Description,
            problem: request.Problem,
            solution: request.Solution,
            outcome: request.Outcome,
            createdBy: request.CreatedBy,
            projectContext: request.ProjectContext,
            eventNarrative: request.EventNarrative,
            entityKey: request.EntityKey);
        
        // Add optional code example
        if (!string.IsNullOrWhiteSpace(request.CodeExample))
        {
            experience.AddCodeExample(request.CodeExample);
        }
        
        // Add tags
        if (request.Tags.Count > 0)
        {
            // Tags is read without a null check here, as are the three related lists below, so the
            // request must carry non-null collections.
            experience.AddTags(request.Tags.ToArray());
        }
        
        // Set context if provided
        if (request.Context != null)
        {
            // The request's context DTO is converted into the domain value object before it is
            // attached.
            experience.SetContext(ExperienceMapper.MapToContextVo(request.Context));
        }
        
        // Add related entities
        foreach (var file in request.RelatedFiles)
        {
            // Items are added one by one, in the order the request lists them.
            experience.AddRelatedFile(file);
        }
        
        foreach (var tool in request.RelatedTools)
        {
            experience.AddRelatedTool(tool);
        }
        
        foreach (var error in request.RelatedErrors)
        {
            experience.AddRelatedError(error);
        }
        
        // Set parent and update parent's child list if provided
        if (!string.IsNullOrWhiteSpace(request.ParentId))
        {
            // The child is given ParentId even when the parent lookup below finds nothing. In that
            // case no parent records the child.
            experience.SetParent(request.ParentId);
            
            // Update parent's ChildIds to maintain bidirectional relationship
            var parent = await _experienceRepository.GetByIdAsync(request.ParentId, cancellationToken).ConfigureAwait(false);
            if (parent != null)
            {
                parent.AddChild(experience.Id);
                // The parent is saved here, in its own call, before the new experience itself is
                // saved further down.
                await _experienceRepository.SaveAsync(parent, cancellationToken).ConfigureAwait(false);
            }
        }
        
        // Set supersedes if provided
        if (!string.IsNullOrWhiteSpace(request.SupersedesId))
        {
            // Only the reference is stored; the superseded experience is neither loaded nor
            // changed here.
            experience.SetSupersedes(request.SupersedesId);
        }
        
        // Set attribution if provided
        if (request.Attribution != null)
        {
            // ContributedAt is stamped here in UTC; any time sent by the caller is not used.
            var attribution = new AgentAttribution
            {
                Agent = request.Attribution.Agent,
                Model = request.Attribution.Model,
                SessionId = request.Attribution.SessionId,
                UserId = request.Attribution.UserId,
                Role = request.Attribution.Role,
                Notes = request.Attribution.Notes,
                ContributedAt = DateTime.UtcNow
            };
            experience.SetAttribution(attribution);
        }
        
        // Save the experience
        await _experienceRepository.SaveAsync(experience, cancellationToken).ConfigureAwait(false);
        
        _logger.LogInformation(
            "Created experience {ExperienceId} in category {Category}",
            experience.Id, experience.Category);
        
        return Result<ExperienceDto>.Success(ExperienceMapper.MapToDto(experience));
    }
    
    /// <summary>
    /// Validates, loads by id and applies content changes. Tags, code example and context are
    /// applied only when present, so an update can add them but never clears them.
    /// </summary>
    public async Task<Result<ExperienceDto>> UpdateExperienceAsync(string id, UpdateExperienceRequest request, CancellationToken cancellationToken = default)
    {
        // Validate request
        var validationResult = await _updateValidator.ValidateAsync(request, cancellationToken).ConfigureAwait(false);
        if (!validationResult.IsValid)
        {
            return Result<ExperienceDto>.Failure(
                Error.Validation(validationResult.ToString()));
        }
        
        // Get existing experience
        var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return Result<ExperienceDto>.Failure(Error.NotFound("Experience", id));
        }
        
        // Update content (no EventNarrative is passed)
        experience.UpdateContent(
            title: request.Title,
            description: request.Description,
            problem: request.Problem,
            solution: request.Solution,
            outcome: request.Outcome);
        
        // Update code example if provided
        if (!string.IsNullOrWhiteSpace(request.CodeExample))
        {
            // A non-blank code example is passed to AddCodeExample; a blank one leaves the
            // existing code example as it is.
            experience.AddCodeExample(request.CodeExample);
        }
        
        // Update tags
        if (request.Tags != null && request.Tags.Count > 0)
        {
            // Unlike creation, Tags may be null here. Tags go only through AddTags, so this method
            // never removes a tag.
            experience.AddTags(request.Tags.ToArray());
        }
        
        // Update context only if provided and non-null
        if (request.Context != null)
        {
            // Context is replaced only when the request carries one.
            experience.SetContext(ExperienceMapper.MapToContextVo(request.Context));
        }
        
        // Save the updated experience
        await _experienceRepository.SaveAsync(experience, cancellationToken).ConfigureAwait(false);
        
        _logger.LogInformation("Updated experience {ExperienceId}", experience.Id);
        
        return Result<ExperienceDto>.Success(ExperienceMapper.MapToDto(experience));
    }
    
    public async Task<Result> RecordRecallAsync(string id, CancellationToken cancellationToken = default)
    {
        var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        // A missing id returns NotFound without any write.
        if (experience == null)
        {
            return Result.Failure(Error.NotFound("Experience", id));
        }
        
        // Use domain method to mark as recalled
        experience.MarkAsRecalled();
        // The change made by MarkAsRecalled is persisted by saving the aggregate again.
        await _experienceRepository.SaveAsync(experience, cancellationToken).ConfigureAwait(false);
        
        return Result.Success();
    }
    
    public async Task<Result> RecordFeedbackAsync(string id, bool isPositive, CancellationToken cancellationToken = default)
    {
        var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return Result.Failure(Error.NotFound("Experience", id));
        }
        
        // Use domain method to record feedback
        experience.RecordFeedback(isPositive);
        // isPositive is passed to the domain method unchanged; the save then persists whatever
        // RecordFeedback changed.
        await _experienceRepository.SaveAsync(experience, cancellationToken).ConfigureAwait(false);
        
        return Result.Success();
    }

    public async Task<ExperienceDeletionOutcome> DeleteExperienceAsync(string id, CancellationToken cancellationToken = default)
    {
        var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return ExperienceDeletionOutcome.NotFound;
        }

        // This is read before the soft delete, so it reflects the loaded state. Requiring a
        // non-null EmbeddingId is what allows the null-forgiving use of EmbeddingId in the
        // eviction step below.
        var wasEmbedded = experience.IsEmbedded && experience.EmbeddingId != null;

        // 1. Soft-delete the aggregate FIRST (authoritative data).
        // If anything below fails, the experience is still marked as deleted.
        experience.Delete(deletedBy: "system", reason: "");
        // This save is not wrapped in a try, so a failure here propagates out of the method before
        // any eviction or snapshot removal runs.
        await _experienceRepository.SaveAsync(experience, cancellationToken).ConfigureAwait(false);

        // 2. Vector embedding cleanup (best-effort). A failure here leaves an
        // orphaned embedding behind.
        var vectorEvicted = !wasEmbedded; // nothing to evict if never embedded
        // When the experience was never embedded, vectorEvicted is already true and no vector
        // store call is made.
        if (wasEmbedded)
        {
            try
            {
                // vectorEvicted becomes true only after this call returns. If it throws, the flag
                // stays false and the warning is logged.
                await _vectorStore.DeleteAsync(VectorCollectionName, experience.EmbeddingId!, cancellationToken).ConfigureAwait(false);
                vectorEvicted = true;
            }
            catch (Exception ex)
            {
                // Log but don't fail - embedding cleanup is best-effort
                _logger.LogWarning(ex,
                    "Failed to delete vector embedding {EmbeddingId} for experience {ExperienceId}. " +
                    "Orphaned embedding may need manual cleanup.",
                    experience.EmbeddingId, id);
            }
        }

        // 3. Delete the snapshot; the aggregate stays logically deleted even if this fails.
        var snapshotDeleted = false;
        try
        {
            // snapshotDeleted becomes true only if this repository delete returns. If it throws,
            // the flag stays false and the error is logged.
            await _experienceRepository.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            snapshotDeleted = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to delete snapshot for experience {ExperienceId} after event store delete succeeded. " +
                "Snapshot is stale but aggregate is logically deleted (event store is authoritative).",
                id);
        }

        _logger.LogInformation("Deleted experience {ExperienceId}", id);
        // The first two flags are always true on this path. For example, an embedded experience
        // whose vector delete throws, but whose snapshot delete succeeds, yields (true, true,
        // true, false, true).
        return new ExperienceDeletionOutcome(
            true,
            true,
            wasEmbedded,
            vectorEvicted,
            snapshotDeleted);
    }
}
