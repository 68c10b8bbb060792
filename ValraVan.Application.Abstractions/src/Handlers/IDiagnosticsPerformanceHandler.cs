/*
 * Contract that takes a DiagnosticsPerformanceRequest and asynchronously returns a
 * DiagnosticsPerformanceResponse wrapped in a Result, with optional cancellation.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IDiagnosticsPerformanceHandler
{
    Task<Result<DiagnosticsPerformanceResponse>> HandleAsync(DiagnosticsPerformanceRequest request, CancellationToken cancellationToken = default);
}
