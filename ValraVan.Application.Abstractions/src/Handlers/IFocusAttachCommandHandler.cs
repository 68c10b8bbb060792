/*
 * Contract that takes a FocusAttachRequest and asynchronously returns a FocusAttachResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusAttachCommandHandler
{
    Task<Result<FocusAttachResponse>> HandleAsync(FocusAttachRequest request, CancellationToken cancellationToken = default);
}
