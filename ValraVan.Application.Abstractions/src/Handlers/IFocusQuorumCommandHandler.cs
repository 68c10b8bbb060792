/*
 * Contract that takes a FocusQuorumRequest and asynchronously returns a FocusQuorumResponse
 * wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusQuorumCommandHandler
{
    Task<Result<FocusQuorumResponse>> HandleAsync(FocusQuorumRequest request, CancellationToken cancellationToken = default);
}
