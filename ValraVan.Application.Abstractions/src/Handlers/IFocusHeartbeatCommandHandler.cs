/*
 * Contract that takes a FocusHeartbeatRequest and asynchronously returns a FocusHeartbeatResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusHeartbeatCommandHandler
{
    Task<Result<FocusHeartbeatResponse>> HandleAsync(FocusHeartbeatRequest request, CancellationToken cancellationToken = default);
}
