/*
 * Contract that takes a SimilarRequest and asynchronously returns a SimilarResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface ISimilarQueryHandler
{
    Task<Result<SimilarResponse>> HandleAsync(SimilarRequest request, CancellationToken cancellationToken = default);
}
