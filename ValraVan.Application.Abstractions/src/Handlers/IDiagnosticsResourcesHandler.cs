/*
 * Contract that takes a DiagnosticsResourcesRequest and asynchronously returns a
 * DiagnosticsResourcesResponse wrapped in a Result, with optional cancellation.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IDiagnosticsResourcesHandler
{
    Task<Result<DiagnosticsResourcesResponse>> HandleAsync(DiagnosticsResourcesRequest request, CancellationToken cancellationToken = default);
}
