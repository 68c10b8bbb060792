/*
 * Contract that takes a CursorUpdateRequest and asynchronously returns a CursorUpdateResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface ICursorUpdateCommandHandler
{
    Task<Result<CursorUpdateResponse>> HandleAsync(CursorUpdateRequest request, CancellationToken cancellationToken = default);
}
