/*
 * Contract that takes a GraphTraverseRequest and asynchronously returns a GraphTraverseResponse
 * wrapped in a Result, cancellable.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IGraphTraverseHandler
{
    Task<Result<GraphTraverseResponse>> HandleAsync(GraphTraverseRequest request, CancellationToken cancellationToken = default);
}
