/*
 * Contract that takes a GraphLinkRequest and asynchronously returns a GraphLinkResponse wrapped in
 * a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IGraphLinkHandler
{
    Task<Result<GraphLinkResponse>> HandleAsync(GraphLinkRequest request, CancellationToken cancellationToken = default);
}
