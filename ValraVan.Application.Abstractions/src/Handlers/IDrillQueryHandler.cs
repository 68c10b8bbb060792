/*
 * Contract that takes a DrillRequest and asynchronously returns a DrillResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IDrillQueryHandler
{
    Task<Result<DrillResponse>> HandleAsync(DrillRequest request, CancellationToken cancellationToken = default);
}
