/*
 * Contract that takes an ExploreRequest and asynchronously returns an ExploreResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IExploreQueryHandler
{
    Task<Result<ExploreResponse>> HandleAsync(ExploreRequest request, CancellationToken cancellationToken = default);
}
