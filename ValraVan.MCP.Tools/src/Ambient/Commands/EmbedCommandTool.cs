/*
 * Runs one embedding pass over experiences that lack embeddings: it clamps the caller's limits,
 * hands the batching to IExperienceEmbedding.EmbedUnembeddedAsync, times the call, logs the counts
 * and maps them into an EmbedResponse. Any exception from the service becomes a failed Result with
 * code embed_error and a sanitized message instead of propagating.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using ValraVan.Application.Interfaces;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Command handler for embed requests.
/// Embeds unembedded experiences using the embedding backend.
/// </summary>
public class EmbedCommandTool : IEmbedCommandHandler
{
    private readonly IExperienceEmbedding _experienceService;
    private readonly ILogger<EmbedCommandTool> _logger;

    public EmbedCommandTool(
        IExperienceEmbedding experienceService,
        ILogger<EmbedCommandTool> logger)
    {
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<EmbedResponse>> HandleAsync(EmbedRequest request, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            // A positive MaxTotal is capped at 500, and zero or a negative value falls back to
            // 100; for example, 800 becomes 500 and 0 becomes 100.
            var maxTotal = request.MaxTotal > 0 ? Math.Min(request.MaxTotal, 500) : 100;
            // BatchSize has no upper cap here; only a non-positive value is replaced by 50.
            var batchSize = request.BatchSize > 0 ? request.BatchSize : 50;

            var result = await _experienceService.EmbedUnembeddedAsync(
                batchSize: batchSize,
                maxTotal: maxTotal,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            sw.Stop();
            _logger.LogInformation(
                "Embed completed: {Processed} embedded, {Errors} errors, {Remaining} remaining",
                result.Processed, result.Errors, result.Remaining);

            // The service's Errors count is reported as Failed, and DurationMs runs from before
            // the clamping to the end of the embedding call, because the stopwatch stops before
            // logging.
            return Result<EmbedResponse>.Success(new EmbedResponse(
                Processed: result.Processed,
                Failed: result.Errors,
                Remaining: result.Remaining,
                DurationMs: sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Embed command failed");
            return Result<EmbedResponse>.Failure(new Error("embed_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
