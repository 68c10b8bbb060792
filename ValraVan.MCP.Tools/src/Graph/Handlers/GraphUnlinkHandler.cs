/*
 * Removes one link from the experience graph by id through IExperienceGraphService and times the
 * call. An empty id is rejected with a "validation" error before any work. A failure in the
 * service is logged and returned as an "unlink_error" result with a sanitized message. On success
 * the response echoes the id, a removed flag and the elapsed milliseconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Interfaces;

namespace ValraVan.MCP.Tools.McpTools.Graph.Handlers;

/// <summary>
/// Handler for removing a link from the execution experience graph.
/// </summary>
public class GraphUnlinkHandler : IGraphUnlinkHandler
{
    private readonly IExperienceGraphService _graphService;
    private readonly ILogger<GraphUnlinkHandler> _logger;

    public GraphUnlinkHandler(
        IExperienceGraphService graphService,
        ILogger<GraphUnlinkHandler> logger)
    {
        _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ValraVan.SharedKernel.Result<GraphUnlinkResponse>> HandleAsync(
        GraphUnlinkRequest request,
        CancellationToken cancellationToken = default)
    {
        // Null and empty ids both fail here, while a whitespace-only id passes on to the service.
        if (string.IsNullOrEmpty(request.LinkId))
        {
            return ValraVan.SharedKernel.Result<GraphUnlinkResponse>.Failure(
                new ValraVan.SharedKernel.Error("validation", "linkId is required"));
        }

        // The stopwatch starts after validation, so the reported time covers only the removal
        // call.
        var sw = Stopwatch.StartNew();
        try
        {
            await _graphService.RemoveLinkAsync(request.LinkId, cancellationToken).ConfigureAwait(false);
            sw.Stop();

            _logger.LogInformation("Removed link: {LinkId}", request.LinkId);

            // The removed flag is always true here, because reaching this line means the service
            // call returned without throwing.
            var response = new GraphUnlinkResponse(request.LinkId, true, sw.ElapsedMilliseconds);
            return ValraVan.SharedKernel.Result<GraphUnlinkResponse>.Success(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unlink failed for {LinkId}", request.LinkId);
            return ValraVan.SharedKernel.Result<GraphUnlinkResponse>.Failure(
                new ValraVan.SharedKernel.Error("unlink_error", ValraVan.SharedKernel.ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
