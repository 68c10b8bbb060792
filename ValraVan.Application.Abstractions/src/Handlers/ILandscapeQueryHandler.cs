/*
 * Contract that takes a LandscapeRequest and asynchronously returns a LandscapeResponse wrapped in
 * a Result, cancellable.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface ILandscapeQueryHandler
{
    Task<Result<LandscapeResponse>> HandleAsync(LandscapeRequest request, CancellationToken cancellationToken = default);
}
