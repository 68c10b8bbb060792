using System.Diagnostics;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Interfaces;
using ValraVan.SharedKernel;

using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Handler for forget command - retracts an experience.
/// Separate from memorize (write_experience) to avoid duplication.
/// </summary>
public class ForgetCommandTool : IForgetCommandHandler
{
    private readonly IExperienceService _experienceService;
    private readonly ILogger<ForgetCommandTool> _logger;

    public ForgetCommandTool(
        IExperienceService experienceService,
        ILogger<ForgetCommandTool> logger)
    {
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<ForgetResponse>> HandleAsync(
        ForgetRequest request,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace ids are rejected before any service call, so no lookup or delete
        // runs and no duration is measured.
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            return Result<ForgetResponse>.Failure(
                new Error("invalid_input", "Id is required"));
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Pre-flight read so a miss reports the read failure
            // instead of minting a fresh tombstone row.
            var existing = await _experienceService.GetExperienceAsync(
                request.Id,
                cancellationToken).ConfigureAwait(false);

            // A missing or unreadable record returns the read error unchanged and the delete is
            // never attempted.
            if (existing.IsFailure)
            {
                return Result<ForgetResponse>.Failure(existing.Error);
            }

            var deletion = await _experienceService.DeleteExperienceAsync(
                request.Id,
                cancellationToken).ConfigureAwait(false);

            // Elapsed time covers the read and the delete, but not logging or response
            // construction.
            stopwatch.Stop();

            // The tombstone is committed regardless of whether eviction
            // succeeds, but a failed eviction leaves the vector embedding
            // present and still surfaceable from vector recall until cleaned
            // up. Report the split outcome instead of a plain success.
            if (deletion.WasEmbedded && !deletion.VectorEvicted)
            {
                _logger.LogWarning(
                    "forget(): experience {ExperienceId} tombstoned but its vector embedding was NOT evicted — it may still surface in similar() until the orphaned embedding is cleaned up.",
                    request.Id);
                return Result<ForgetResponse>.Success(
                    new ForgetResponse(request.Id, "deleted_vector_orphaned", stopwatch.ElapsedMilliseconds));
            }

            _logger.LogInformation(
                "forget(): retracted experience {ExperienceId}",
                request.Id);

            return Result<ForgetResponse>.Success(
                new ForgetResponse(request.Id, "deleted", stopwatch.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "forget command failed for experience {ExperienceId}",
                request.Id);

            // Any thrown exception, including cancellation, becomes a forget_error failure with a
            // sanitized message rather than propagating.
            return Result<ForgetResponse>.Failure(
                new Error("forget_error", ExceptionSanitizer.Sanitize(ex, false)));
        }
    }
}
