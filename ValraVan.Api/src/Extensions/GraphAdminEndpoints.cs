/*
 * Registers admin-only POST maintenance routes for the experience graph and turns each service
 * result into a JSON summary. The soft-link route only marks experiences and reports how many it
 * marked. The two re-embed routes clamp their optional query values before calling the embedding
 * service. They then return the processed, failed and remaining counts, plus a message telling the
 * caller whether to call again. The re-embed-all message also tells the caller to run the
 * soft-link route once re-embedding is done, because the vectors changed.
 */
using ValraVan.Application.Interfaces;
using ValraVan.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Admin-only maintenance endpoints for the experience graph; every route under the group requires
/// the "admin" or "ValraVan-admin" role.
/// </summary>
public static class GraphAdminEndpoints
{
    public static void MapGraphAdmin(this IEndpointRouteBuilder app)
    {
        // Roles is a comma-separated list, so a user with either role passes; the group applies
        // this to every route mapped on it below.
        var group = app.MapGroup("/api/admin/graph")
            .RequireAuthorization(new AuthorizeAttribute { Roles = "admin,ValraVan-admin" });

        group.MapPost("/recompute-soft-links", async ([Microsoft.AspNetCore.Mvc.FromServices] IExperienceGraphService graphService, CancellationToken ct) =>
        {
            // The service call returns a count, and the response is built from that count right
            // away, so this request returns without waiting for any rebuild.
            var marked = await graphService.MarkAllForSoftLinkRecomputeAsync(ct);
            return Results.Json(new
            {
                markedForRebuild = marked,
                message = $"Marked {marked} experiences for soft-link recompute. " +
                          "The graph worker rebuilds them in batches on its next pass(es)."
            });
        });

        group.MapPost("/reembed-all", async ([Microsoft.AspNetCore.Mvc.FromServices] ExperienceEmbeddingService embed,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? batchSize,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? maxTotal,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? startPage,
            CancellationToken ct) =>
        {
            // Query values are normalised before the call: batchSize defaults to 50 and is clamped
            // to 1..500 (1000 becomes 500, 0 becomes 1), negative maxTotal becomes 0, and
            // startPage is at least 1.
            var result = await embed.ReEmbedAllAsync(
                Math.Clamp(batchSize ?? 50, 1, 500),
                Math.Max(maxTotal ?? 0, 0),
                Math.Max(startPage ?? 1, 1),
                null, ct);
            // nextPage echoes ResumeFromPage so a capped pass can be resumed; the message asks for
            // the same batchSize, since a page number is tied to the batch size it was counted
            // with.
            return Results.Json(new
            {
                reEmbedded = result.Processed,
                failed = result.Errors,
                remaining = result.Remaining,
                truncated = result.Truncated,
                nextPage = result.ResumeFromPage,
                message = result.Truncated
                    ? $"Re-embedded {result.Processed} experiences; {result.Remaining} still to go. " +
                      $"This pass was capped — call again with startPage={result.ResumeFromPage} " +
                      "(and the same batchSize) to continue. Recompute soft links via /recompute-soft-links once the drain is finished."
                    : $"Re-embedded {result.Processed} experiences against the current " +
                      "GetSearchableText() rules + embedding model. Nothing left outstanding. Existing soft links " +
                      "should be recomputed afterwards via /recompute-soft-links since the vectors changed."
            });
        });

        // Unembedded-only sweep; repeat the call until nothing remains.
        group.MapPost("/reembed-unembedded", async ([Microsoft.AspNetCore.Mvc.FromServices] ExperienceEmbeddingService embed,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? batchSize,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? maxTotal,
            CancellationToken ct) =>
        {
            // Uses the same batchSize and maxTotal clamping as reembed-all but takes no startPage,
            // so a caller repeats the call until remaining is 0.
            var result = await embed.EmbedUnembeddedAsync(
                Math.Clamp(batchSize ?? 50, 1, 500), Math.Max(maxTotal ?? 0, 0), null, ct);
            return Results.Json(new
            {
                embedded = result.Processed,
                failed = result.Errors,
                remaining = result.Remaining,
                truncated = result.Truncated,
                message = result.Truncated
                    ? $"Embedded {result.Processed}; {result.Remaining} experiences are still " +
                      "unembedded. This pass was capped — repeat the call until remaining is 0."
                    : $"Embedded {result.Processed}; nothing left unembedded."
            });
        });
    }
}
