/*
 * Contract that takes a FocusJoinRequest and asynchronously returns a FocusJoinResponse wrapped in
 * a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusJoinCommandHandler
{
    Task<Result<FocusJoinResponse>> HandleAsync(FocusJoinRequest request, CancellationToken cancellationToken = default);
}
