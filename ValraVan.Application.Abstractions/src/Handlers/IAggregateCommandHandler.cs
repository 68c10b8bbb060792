/*
 * Contract that takes an AggregateRequest and asynchronously returns an AggregateResponse wrapped
 * in a SharedKernel Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IAggregateCommandHandler
{
    Task<Result<AggregateResponse>> HandleAsync(AggregateRequest request, CancellationToken cancellationToken = default);
}
