/*
 * Contract that takes a GraphStatsRequest and asynchronously returns a GraphStatsResponse wrapped
 * in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IGraphStatsHandler
{
    Task<Result<GraphStatsResponse>> HandleAsync(GraphStatsRequest request, CancellationToken cancellationToken = default);
}
