/*
 * Contract that takes a FocusElectRequest and asynchronously returns a FocusElectResponse wrapped
 * in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusElectCommandHandler
{
    Task<Result<FocusElectResponse>> HandleAsync(FocusElectRequest request, CancellationToken cancellationToken = default);
}
