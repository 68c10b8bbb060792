/*
 * Reports memory, CPU and process figures for the current process in one synchronous snapshot,
 * returned as a completed task. The memory figures mix the operating-system view (working set,
 * private bytes) with the garbage-collected heap and its collection counts. Failures are logged
 * and returned as a "resources_error" result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Handlers;

namespace ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;

/// <summary>
/// Portable resources handler reporting memory, CPU and process information.
/// </summary>
public class DiagnosticsResourcesHandler : IDiagnosticsResourcesHandler
{
    private readonly ILogger<DiagnosticsResourcesHandler> _logger;

    public DiagnosticsResourcesHandler(ILogger<DiagnosticsResourcesHandler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<ValraVan.SharedKernel.Result<DiagnosticsResourcesResponse>> HandleAsync(
        DiagnosticsResourcesRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var process = Process.GetCurrentProcess();

            // Each byte count is divided by 1048576 with integer division, so values are whole MiB
            // rounded down.
            var memory = new MemoryInfo(
                process.WorkingSet64 / 1048576,
                process.PrivateMemorySize64 / 1048576,
                System.GC.GetTotalMemory(false) / 1048576,
                System.GC.CollectionCount(0),
                System.GC.CollectionCount(1),
                System.GC.CollectionCount(2));

            // TotalProcessorTime sums CPU time across all threads since start, so on several cores
            // it can exceed wall-clock uptime.
            var cpu = new CpuInfo(
                System.Environment.ProcessorCount,
                process.TotalProcessorTime.TotalSeconds);

            // StartTime is local time, so it is converted to UTC before subtracting. The uptime is
            // sent as TimeSpan text: one hour, two minutes and three seconds becomes "01:02:03"
            // followed by fractional seconds.
            var proc = new ProcessInfo(
                process.Id,
                (DateTime.UtcNow - process.StartTime.ToUniversalTime()).ToString(),
                process.Threads.Count);

            var response = new DiagnosticsResourcesResponse(DateTime.UtcNow, memory, cpu, proc);

            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsResourcesResponse>.Success(response));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Resources check failed");
            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsResourcesResponse>.Failure(
                new ValraVan.SharedKernel.Error("resources_error", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex))));
        }
    }
}
