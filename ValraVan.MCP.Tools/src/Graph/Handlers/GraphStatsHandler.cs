/*
 * Reads whole-graph statistics from the graph service and copies them field by field into a
 * response, adding how long the call took in milliseconds. Nothing on the request is read. Any
 * exception is logged and returned as a "stats_error" failure with a sanitized message instead of
 * being thrown on.
 */
using System.Diagnostics;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Graph.Handlers;

/// <summary>
/// Handler for get memory graph statistics operation.
/// </summary>
public class GraphStatsHandler : IGraphStatsHandler
{
    private readonly IExperienceGraphService _graphService;
    private readonly ILogger<GraphStatsHandler> _logger;

    public GraphStatsHandler(
        IExperienceGraphService graphService,
        ILogger<GraphStatsHandler> logger)
    {
        _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<GraphStatsResponse>> HandleAsync(GraphStatsRequest request, CancellationToken cancellationToken = default)
    {
        // The stopwatch measures only the statistics call, because it stops before the response is
        // built.
        var sw = Stopwatch.StartNew();

        try
        {
            var stats = await _graphService.GetStatisticsAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();

            return Result<GraphStatsResponse>.Success(new GraphStatsResponse(
                stats.TotalExperiences,
                stats.TotalLinks,
                stats.HardLinks,
                stats.StrongLinks,
                stats.SoftLinks,
                stats.AverageLinksPerExperience,
                stats.ExperiencesNeedingRecomputation,
                stats.LastComputationRun,
                sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // The exception details stay in the log, and the caller receives only the sanitized
            // message.
            _logger.LogError(ex, "Graph stats failed");
            return Result<GraphStatsResponse>.Failure(new Error("stats_error",
                ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
