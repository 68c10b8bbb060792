/*
 * Declares storage operations for ExperienceCategory entities: add, fetch by string id or all,
 * update, delete, and listing those with a given parent id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Domain.Entities;
namespace ValraVan.Domain.Repositories;
public interface IExperienceCategoryRepository
{
    Task<ExperienceCategory> AddAsync(ExperienceCategory entity, CancellationToken cancellationToken = default);
    Task<ExperienceCategory> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<IEnumerable<ExperienceCategory>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<ExperienceCategory> UpdateAsync(ExperienceCategory entity, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters on a single parentId string and returns a sequence, so a parent may have many
    /// matches.
    /// </summary>
    Task<IEnumerable<ExperienceCategory>> FindByParentIdAsync(string parentId, CancellationToken cancellationToken = default);
}
