/*
 * Contract that takes a ForgetRequest and asynchronously returns a ForgetResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IForgetCommandHandler
{
    Task<Result<ForgetResponse>> HandleAsync(ForgetRequest request, CancellationToken cancellationToken = default);
}
