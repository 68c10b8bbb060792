/*
 * Contract that takes a GraphUnlinkRequest and asynchronously returns a GraphUnlinkResponse
 * wrapped in a Result, cancellable.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IGraphUnlinkHandler
{
    Task<Result<GraphUnlinkResponse>> HandleAsync(GraphUnlinkRequest request, CancellationToken cancellationToken = default);
}
