/*
 * Contract that takes a FocusDecideRequest and asynchronously returns a FocusDecideResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusDecideCommandHandler
{
    Task<Result<FocusDecideResponse>> HandleAsync(FocusDecideRequest request, CancellationToken cancellationToken = default);
}
