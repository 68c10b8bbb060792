/*
 * Contract that takes a DiagnosticsHealthRequest and asynchronously returns a
 * DiagnosticsHealthResponse wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IDiagnosticsHealthHandler
{
    Task<Result<DiagnosticsHealthResponse>> HandleAsync(DiagnosticsHealthRequest request, CancellationToken cancellationToken = default);
}
