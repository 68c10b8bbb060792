using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Repositories
{
    /// <summary>
    /// Repository interface for Experience aggregate.
    /// </summary>
    public interface IExperienceRepository
    {
        /// <summary>
        /// Saves an experience aggregate.
        /// </summary>
        Task<Experience> SaveAsync(Experience entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets an experience by ID.
        /// </summary>
        Task<Experience> GetByIdAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates an experience.
        /// </summary>
        Task<Experience> UpdateAsync(Experience entity, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes an experience by ID.
        /// </summary>
        Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Finds experiences by ID list.
        /// </summary>
        Task<IEnumerable<Experience>> FindByIdsAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets paginated experiences.
        /// </summary>
        Task<PagedResult<Experience>> GetPagedAsync(int page, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets paginated recent experiences.
        /// </summary>
        Task<PagedResult<Experience>> GetPagedRecentAsync(int page, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets paginated experiences filtered by category.
        /// </summary>
        Task<PagedResult<Experience>> GetPagedByCategoryAsync(string category, int page, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets paginated experiences of a category (all when empty), ordered by feedback.
        /// </summary>
        Task<PagedResult<Experience>> GetPagedByFeedbackAsync(string category, int page, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets paginated experiences that are not yet embedded.
        /// </summary>
        Task<PagedResult<Experience>> GetPagedUnembeddedAsync(int page, int pageSize, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the total count of experiences.
        /// </summary>
        Task<long> CountAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the count of experiences not yet embedded.
        /// </summary>
        Task<long> CountUnembeddedAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets an experience by entity key.
        /// </summary>
        Task<Experience> FindByEntityKeyAsync(string entityKey, CancellationToken cancellationToken = default);
    }
}
