/*
 * Reports a snapshot of garbage-collector counters and thread-pool activity for the current
 * process. The values are read synchronously and wrapped in an already completed task. Any
 * exception is logged and returned as a "performance_error" failure result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Handlers;

namespace ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;

/// <summary>
/// Portable performance handler reporting garbage collector and thread pool metrics.
/// </summary>
public class DiagnosticsPerformanceHandler : IDiagnosticsPerformanceHandler
{
    private readonly ILogger<DiagnosticsPerformanceHandler> _logger;

    public DiagnosticsPerformanceHandler(ILogger<DiagnosticsPerformanceHandler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<ValraVan.SharedKernel.Result<DiagnosticsPerformanceResponse>> HandleAsync(
        DiagnosticsPerformanceRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Collection counts are per generation and cumulative since process start. Both memory
            // figures are divided by 1048576 to give whole MiB, truncated, so 5,242,879 bytes
            // reports 4. GetTotalMemory(false) does not force a collection, so it reflects the
            // heap as it stands.
            var gc = new GcInfo(
                System.GC.CollectionCount(0),
                System.GC.CollectionCount(1),
                System.GC.CollectionCount(2),
                System.GC.GetTotalMemory(false) / 1048576,
                System.GC.GetTotalAllocatedBytes(false) / 1048576);

            // Reports current pool threads, items still queued, and items completed since start.
            var threading = new ThreadingInfo(
                System.Threading.ThreadPool.ThreadCount,
                System.Threading.ThreadPool.PendingWorkItemCount,
                System.Threading.ThreadPool.CompletedWorkItemCount);

            var response = new DiagnosticsPerformanceResponse(DateTime.UtcNow, gc, threading);

            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsPerformanceResponse>.Success(response));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Performance check failed");
            return Task.FromResult(ValraVan.SharedKernel.Result<DiagnosticsPerformanceResponse>.Failure(
                new ValraVan.SharedKernel.Error("performance_error", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex))));
        }
    }
}
