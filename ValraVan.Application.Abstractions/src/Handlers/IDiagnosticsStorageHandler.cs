/*
 * Contract that takes a DiagnosticsStorageRequest and asynchronously returns a
 * DiagnosticsStorageResponse wrapped in a Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IDiagnosticsStorageHandler
{
    Task<Result<DiagnosticsStorageResponse>> HandleAsync(DiagnosticsStorageRequest request, CancellationToken cancellationToken = default);
}
