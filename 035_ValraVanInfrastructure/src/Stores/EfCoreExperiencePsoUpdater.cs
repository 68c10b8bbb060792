using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Services;
using ValraVan.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// EF Core based implementation of IExperiencePsoUpdater.
/// Persists PSO updates to the experience_psos table AND updates the
/// in-memory aggregate.
/// </summary>
public class EfCoreExperiencePsoUpdater : IExperiencePsoUpdater
{
    private readonly IDbContextFactory<ValraVanDbContext> _factory;
    private readonly IExperienceRepository _experiences;
    private readonly Microsoft.Extensions.Logging.ILogger<EfCoreExperiencePsoUpdater> _logger;

    public EfCoreExperiencePsoUpdater(
        IDbContextFactory<ValraVanDbContext> factory,
        IExperienceRepository experiences,
        Microsoft.Extensions.Logging.ILogger<EfCoreExperiencePsoUpdater> logger)
    {
        _factory = factory;
        _experiences = experiences;
        _logger = logger;
    }

    public async Task UpdatePsoAsync(
        string experienceId,
        PsoUpdateData pso,
        CancellationToken ct = default)
    {
        // A fresh context per call keeps this safe to run concurrently; nothing is tracked between
        // calls.
        await using var db = await _factory.CreateDbContextAsync(ct);

        // The experience id is the primary key of the PSO row, so each experience has at most one
        // row.
        var psoEntity = await db.ExperiencePsos.FindAsync(new object[] { experienceId }, ct);

        // Remember whether the row is new before the null-coalescing assignment replaces it; only
        // a new row needs Add, since a found row is already tracked and saved through change
        // tracking.
        var isNew = psoEntity is null;
        psoEntity ??= new ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity
        {
            ExperienceId = experienceId
        };

        // Every field is overwritten from pso, so the stored row always mirrors the latest update
        // and never merges with older values.
        psoEntity.Version = pso.NewVersion;
        psoEntity.PositionVectorJson = pso.NewPositionVector;
        psoEntity.VelocityVectorJson = pso.NewVelocityVector;
        psoEntity.BehaviorDescriptorsJson = pso.NewBehaviorDescriptors;
        psoEntity.TransformationProgramJson = pso.NewTransformationProgram;
        psoEntity.Applicability = pso.NewApplicability;
        psoEntity.Score = pso.NewScore;
        psoEntity.SimilarityContextJson = pso.NewSimilarityContext;
        psoEntity.PersonalBestVectorJson = pso.NewPersonalBestVector;
        psoEntity.PersonalBestBehaviorDescriptorsJson = pso.NewPersonalBestBehaviorDescriptors;
        psoEntity.PersonalBestScore = pso.NewPersonalBestScore;
        psoEntity.GlobalBestExperienceId = pso.NewGlobalBestExperienceId;
        psoEntity.GlobalBestScore = pso.NewGlobalBestScore;
        psoEntity.GlobalBestApplicability = pso.NewGlobalBestApplicability;
        psoEntity.NeighborhoodSize = pso.NewNeighborhoodSize;
        psoEntity.SwarmDiversity = pso.NewSwarmDiversity;
        psoEntity.LastTrainedAt = pso.LastTrainedAt;

        if (isNew)
            db.ExperiencePsos.Add(psoEntity);

        // The PSO row is saved before the tags are touched; if the tag update fails, the PSO
        // change stays committed.
        await db.SaveChangesAsync(ct);

        // Update suggested tags on the experience
        if (pso.SuggestedTags is { Length: > 0 } suggested)
        {
            // Tags go through the repository rather than this context so the aggregate's own rules
            // and events apply; a missing experience silently skips tagging.
            var experience = await _experiences.GetByIdAsync(experienceId, ct);
            if (experience is not null)
            {
                experience.AddTags(suggested);
                // Only persist when adding the tags actually changed the aggregate.
                if (experience.GetUncommittedEvents().Count > 0)
                    await _experiences.UpdateAsync(experience, ct);
            }
        }
    }
}
