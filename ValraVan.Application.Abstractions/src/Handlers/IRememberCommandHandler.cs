/*
 * Contract that takes a RememberRequest and asynchronously returns a RememberResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IRememberCommandHandler
{
    Task<Result<RememberResponse>> HandleAsync(RememberRequest request, CancellationToken cancellationToken = default);
}
