/*
 * Contract that takes a FocusPreserveRequest and asynchronously returns a FocusPreserveResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusPreserveCommandHandler
{
    Task<Result<FocusPreserveResponse>> HandleAsync(FocusPreserveRequest request, CancellationToken cancellationToken = default);
}
