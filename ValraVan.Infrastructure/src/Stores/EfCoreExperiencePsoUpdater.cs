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
        var psoEntity = await db.ExperiencePso.FindAsync(new object[] { experienceId }, ct);

        // Remember whether the row is new before the null-coalescing assignment replaces it; only
        // a new row needs Add, since a found row is already tracked and saved through change
        // tracking.
        var isNew = psoEntity is null;
        psoEntity ??= new ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity
        {
            ExperienceId = experienceId
        };

        // The whole extraction is overwritten from pso, so the stored row always mirrors the
        // latest update and never merges with older values.
        psoEntity.PsoJson = System.Text.Json.JsonSerializer.Serialize(pso);
        psoEntity.ExtractedAt = DateTime.UtcNow;

        if (isNew)
            db.ExperiencePso.Add(psoEntity);

        // The PSO row is saved before the tags are touched; if the tag update fails, the PSO
        // change stays committed.
        await db.SaveChangesAsync(ct);

        // Update suggested tags on the experience
        if (pso.SuggestedTags is { Count: > 0 } suggested)
        {
            // Tags go through the repository rather than this context so the aggregate's own rules
            // and events apply; a missing experience silently skips tagging.
            var experience = await _experiences.GetByIdAsync(experienceId, ct);
            if (experience is not null)
            {
                experience.AddTags(suggested.ToArray());
                // Only persist when adding the tags actually changed the aggregate.
                if (experience.GetUncommittedEvents().Count > 0)
                    await _experiences.UpdateAsync(experience, ct);
            }
        }
    }
}
