/*
 * Exposes four diagnostics handlers (health, resources, storage and performance) to the UI. Each
 * method sends an empty request to its handler and returns null unless the result succeeded with a
 * value. Otherwise it copies the chosen fields into UI records, mapping the service and storage
 * lists element by element. The methods share no state beyond the injected handlers and can be
 * called in any order.
 */
using System.Threading.Tasks;

using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

public sealed class ServerDiagnosticsService : IUiDiagnosticsService
{
    private readonly IDiagnosticsHealthHandler _healthHandler;
    private readonly IDiagnosticsResourcesHandler _resourcesHandler;
    private readonly IDiagnosticsStorageHandler _storageHandler;
    private readonly IDiagnosticsPerformanceHandler _performanceHandler;

    public ServerDiagnosticsService(
        IDiagnosticsHealthHandler healthHandler,
        IDiagnosticsResourcesHandler resourcesHandler,
        IDiagnosticsStorageHandler storageHandler,
        IDiagnosticsPerformanceHandler performanceHandler)
    {
        _healthHandler = healthHandler;
        _resourcesHandler = resourcesHandler;
        _storageHandler = storageHandler;
        _performanceHandler = performanceHandler;
    }

    public async Task<UiHealthResponse?> GetHealthAsync(CancellationToken ct)
    {
        var result = await _healthHandler.HandleAsync(new DiagnosticsHealthRequest(), ct).ConfigureAwait(false);
        // A failed result and a successful one with a null value both collapse to null, so callers
        // cannot tell them apart. The same rule holds in the other three methods.
        if (!result.IsSuccess || result.Value is null)
            return null;

        var value = result.Value;
        return new UiHealthResponse(
            value.Status,
            value.Timestamp,
            value.Services.Select(s => new UiServiceHealth(s.Service, s.Status, s.Error)).ToList());
    }

    public async Task<UiResourcesResponse?> GetResourcesAsync(CancellationToken ct)
    {
        var result = await _resourcesHandler.HandleAsync(new DiagnosticsResourcesRequest(), ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null)
            return null;

        var value = result.Value;
        // The memory, CPU and process sections are flattened into three UI records, and only the
        // fields listed here are carried over.
        return new UiResourcesResponse(
            new UiMemoryInfo(value.Memory.WorkingSetMb, value.Memory.GcHeapSizeMb),
            new UiCpuInfo(value.Cpu.ProcessorCount),
            new UiProcessInfo(value.Process.Uptime, value.Process.ThreadCount));
    }

    public async Task<UiStorageResponse?> GetStorageAsync(CancellationToken ct)
    {
        var result = await _storageHandler.HandleAsync(new DiagnosticsStorageRequest(), ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null)
            return null;

        var value = result.Value;
        return new UiStorageResponse(
            value.StorageSystemsConfigured,
            value.StorageSystems.Select(s => new UiStorageSystemInfo(s.Type, s.Provider, s.Status)).ToList());
    }

    public async Task<UiPerformanceResponse?> GetPerformanceAsync(CancellationToken ct)
    {
        var result = await _performanceHandler.HandleAsync(new DiagnosticsPerformanceRequest(), ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null)
            return null;

        var value = result.Value;
        // The GC and threading values are copied field for field, without conversion.
        return new UiPerformanceResponse(
            new UiGcInfo(value.Gc.Gen0Collections, value.Gc.Gen1Collections, value.Gc.Gen2Collections,
                          value.Gc.TotalMemoryMb, value.Gc.TotalAllocatedBytesMb),
            new UiThreadingInfo(value.Threading.WorkerThreads, value.Threading.PendingWorkItems,
                                 value.Threading.CompletedWorkItems));
    }
}
