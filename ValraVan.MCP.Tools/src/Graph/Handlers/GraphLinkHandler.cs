/*
 * Links two stored experiences. It checks both ids, confirms that each experience exists through
 * the experience queries, checks the relationship name against a fixed list, and then asks the
 * graph service to create a hard link. The response carries the link, both titles and the elapsed
 * time. Bad input comes back as a failed Result coded "validation" or "not_found", while an
 * exception from a lookup or from link creation is logged and returned as "link_error".
 */
using System.Diagnostics;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.ValueObjects;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Graph.Handlers;

/// <summary>
/// Handler for create memory graph link operation.
/// </summary>
public class GraphLinkHandler : IGraphLinkHandler
{
    private readonly IExperienceGraphService _graphService;
    private readonly IExperienceQueries _experienceService;
    private readonly ILogger<GraphLinkHandler> _logger;

    /// <summary>
    /// The relationship names that are accepted. The request value is lower-cased before the check,
    /// so "Supersedes" passes as "supersedes", and this list is quoted in full in the error
    /// message.
    /// </summary>
    private static readonly string[] ValidRelationshipTypes = new[]
    {
        "related", "alternative", "prerequisite", "supersedes", "derived_from"
    };

    /// <summary>
    /// All three dependencies are required, and a null one throws ArgumentNullException when the
    /// handler is built.
    /// </summary>
    public GraphLinkHandler(
        IExperienceGraphService graphService,
        IExperienceQueries experienceService,
        ILogger<GraphLinkHandler> logger)
    {
        _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<GraphLinkResponse>> HandleAsync(
        GraphLinkRequest request,
        CancellationToken cancellationToken = default)
    {
        // Empty ids are rejected before any service call is made or the stopwatch starts.
        if (string.IsNullOrEmpty(request.SourceId))
        {
            return Result<GraphLinkResponse>.Failure(new Error("validation", "sourceId is required"));
        }

        if (string.IsNullOrEmpty(request.TargetId))
        {
            return Result<GraphLinkResponse>.Failure(new Error("validation", "targetId is required"));
        }

        // The timing covers both lookups, the relationship check and link creation, but not the
        // logging after it.
        var sw = Stopwatch.StartNew();

        try
        {
            // Verify both experiences exist
            var sourceResult = await _experienceService.GetExperienceAsync(request.SourceId, cancellationToken)
                .ConfigureAwait(false);
            // Any failed lookup is reported as not_found, whatever error the query returned.
            if (sourceResult.IsFailure)
            {
                return Result<GraphLinkResponse>.Failure(new Error("not_found", $"Source experience '{request.SourceId}' not found"));
            }

            var targetResult = await _experienceService.GetExperienceAsync(request.TargetId, cancellationToken)
                .ConfigureAwait(false);
            if (targetResult.IsFailure)
            {
                return Result<GraphLinkResponse>.Failure(new Error("not_found", $"Target experience '{request.TargetId}' not found"));
            }

            // A successful lookup is taken to carry a value, and the titles are read from it for
            // the response.
            var source = sourceResult.Value!;
            var target = targetResult.Value!;

            // Validate relationship type
            var relationship = request.Relationship.ToLowerInvariant();
            // The two lookups run before this check, so a missing experience is reported ahead of
            // a bad relationship name.
            if (!ValidRelationshipTypes.Contains(relationship))
            {
                return Result<GraphLinkResponse>.Failure(new Error("validation",
                    $"Invalid relationship '{request.Relationship}'. Valid: {string.Join(", ", ValidRelationshipTypes)}"));
            }

            // The lower-cased relationship is what gets stored and logged. Every link made through
            // this handler is tagged with createdBy "llm-tool".
            var link = await _graphService.CreateHardLinkAsync(
                request.SourceId,
                request.TargetId,
                relationship,
                request.Bidirectional,
                request.Reason,
                createdBy: "llm-tool",
                cancellationToken).ConfigureAwait(false);

            sw.Stop();

            _logger.LogInformation("Created hard link: {SourceId} --[{Relationship}]--> {TargetId}",
                request.SourceId, relationship, request.TargetId);

            // The link type is always reported as "hard". Every other link field comes from the
            // link the service returned, not from the request.
            return Result<GraphLinkResponse>.Success(new GraphLinkResponse(
                link.Id,
                link.SourceId,
                link.TargetId,
                link.Relationship,
                link.Bidirectional,
                link.Confidence,
                "hard",
                link.Reason,
                link.CreatedAt,
                source.Title,
                target.Title,
                sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log, and the caller receives only the sanitized
            // text.
            _logger.LogError(ex, "Link creation failed");
            return Result<GraphLinkResponse>.Failure(new Error("link_error",
                ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
