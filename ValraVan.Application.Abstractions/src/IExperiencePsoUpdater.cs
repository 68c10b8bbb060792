/*
 * Applies PSO update data to one experience by its id.
 */
namespace ValraVan.Application.Abstractions;

public interface IExperiencePsoUpdater
{
    Task UpdatePsoAsync(string experienceId, PsoUpdateData pso, CancellationToken ct = default);
}
