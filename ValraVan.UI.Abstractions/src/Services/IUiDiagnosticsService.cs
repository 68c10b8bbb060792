/*
 * Four separate async reads, one for each dashboard area: health, resources, storage and
 * performance, each with its own response type.
 */
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Read surface for the Diagnostics dashboard.</summary>
public interface IUiDiagnosticsService
{
    Task<UiHealthResponse> GetHealthAsync(CancellationToken ct = default);
    Task<UiResourcesResponse> GetResourcesAsync(CancellationToken ct = default);
    Task<UiStorageResponse> GetStorageAsync(CancellationToken ct = default);
    Task<UiPerformanceResponse> GetPerformanceAsync(CancellationToken ct = default);
}
