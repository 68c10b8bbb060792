/*
 * Turns an incoming upsert request into a create call, then sets parent links in both directions
 * using entity keys. The parent is looked up before creating, so its id can go into the create
 * request. Children named by the request are looked up after creating and pointed at the new id.
 * Link failures are logged rather than returned, so a successful create is reported as success
 * whatever happened to the child links.
 */
using ValraVan.Application.Abstractions.Experience;

using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Application Layer impl of <see cref="IExperienceUpsertGateway"/>. Bridges transport-agnostic
/// upsert requests onto the command service and returns the id of the created experience,
/// linking parent and child experiences by their entity keys.
/// </summary>
public sealed class ExperienceUpsertGateway : IExperienceUpsertGateway
{
    /// <summary>
    /// Typed as the command interface, so this class creates experiences through it while all
    /// lookups and updates go through the repository.
    /// </summary>
    private readonly IExperienceCommands _experienceService;
    private readonly IExperienceRepository _repository;
    private readonly ILogger<ExperienceUpsertGateway> _logger;

    public ExperienceUpsertGateway(
        IExperienceCommands experienceService,
        IExperienceRepository repository,
        ILogger<ExperienceUpsertGateway> logger)
    {
        _experienceService = experienceService;
        _repository        = repository;
        _logger            = logger;
    }

    public async Task<ExperienceUpsertResult> UpsertAsync(
        ExperienceUpsertRequest request,
        CancellationToken ct = default)
    {
        // Resolve parent if the source declared a containment relationship
        string? parentId = null;
        if (!string.IsNullOrWhiteSpace(request.ParentEntityKey))
        {
            var parent = await _repository.FindByEntityKeyAsync(request.ParentEntityKey!, ct).ConfigureAwait(false);
            // An unknown parent key leaves parentId null, and the experience is still created
            // without a parent.
            parentId = parent?.Id;
            if (parent is null)
            {
                _logger.LogDebug(
                    "Parent entity {ParentKey} not yet synced when upserting {ChildKey} — link will resolve later",
                    request.ParentEntityKey, request.EntityKey);
            }
        }

        // Only the fields listed here are carried into the create request; a null Tags sequence
        // becomes an empty list.
        var createRequest = new CreateExperienceRequest
        {
            EntityKey      = request.EntityKey,
            Title          = request.Title,
            Category       = request.Category,
            Description    = request.Description,
            Problem        = request.Problem,
            Solution       = request.Solution,
            Outcome        = request.Outcome,
            EventNarrative = request.EventNarrative,
            Tags           = request.Tags?.ToList() ?? [],
            CreatedBy      = request.CreatedBy,
            ParentId       = parentId
        };

        var result = await _experienceService.CreateExperienceAsync(createRequest, ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null)
        {
            _logger.LogWarning(
                "Experience upsert failed for {EntityKey}: {Error}",
                request.EntityKey, result.Error);

            // Failure yields an empty id and success false, along with the error text when there
            // is one. Child linking is skipped entirely.
            return new ExperienceUpsertResult(string.Empty, false, result.Error?.ToString());
        }

        // Child linking: for each declared child entity, look it up and wire its ParentId.
        // Children may not exist yet if their upserts come later in the same sync — best-effort only.
        if (request.ChildEntityKeys is { Count: > 0 } childKeys)
        {
            foreach (var childKey in childKeys)
            {
                if (string.IsNullOrWhiteSpace(childKey)) continue;

                try
                {
                    var child = await _repository.FindByEntityKeyAsync(childKey, ct).ConfigureAwait(false);
                    if (child is null) continue;
                    // Skips children already pointing at this parent, so repeating the same upsert
                    // causes no extra updates.
                    if (child.ParentId == result.Value.Id) continue;

                    child.SetParent(result.Value.Id);
                    // Each child is saved on its own, so a failure part-way through leaves the
                    // earlier children linked.
                    await _repository.UpdateAsync(child, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Catching per child stops one failing lookup or save from ending the loop or
                    // failing the upsert.
                    _logger.LogWarning(ex, "Failed to back-fill parent link {ParentKey} → {ChildKey}",
                        request.EntityKey, childKey);
                }
            }
        }

        return new ExperienceUpsertResult(result.Value.Id, true, null);
    }
}
