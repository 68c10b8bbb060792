/*
 * Contract that takes a FocusStatusRequest and asynchronously returns a FocusStatusResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusStatusQueryHandler
{
    Task<Result<FocusStatusResponse>> HandleAsync(FocusStatusRequest request, CancellationToken cancellationToken = default);
}
