/*
 * Contract that takes a FocusStageRequest and asynchronously returns a FocusStageResponse wrapped
 * in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusStageCommandHandler
{
    Task<Result<FocusStageResponse>> HandleAsync(FocusStageRequest request, CancellationToken cancellationToken = default);
}
