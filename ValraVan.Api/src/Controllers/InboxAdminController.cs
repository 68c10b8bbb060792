using ValraVan.Application.Inbox;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Admin endpoints for the Inbox subsystem (canonical tag backfill).
/// </summary>
[ApiController]
[Route("api/admin/inbox")]
[Authorize(Policy = "AdminOnly")]
public sealed class InboxAdminController(InboxCanonicalTagsBackfillService backfillService) : ControllerBase
{
    private readonly InboxCanonicalTagsBackfillService _backfillService = backfillService;

    /// <summary>
    /// Re-derive the canonical tags of a tenant's inbox events.
    /// </summary>
    /// <param name="tenantId">Required tenant id.</param>
    [HttpPost("backfill-canonical-tags")]
    [Microsoft.AspNetCore.Mvc.ProducesResponseType(typeof(InboxCanonicalTagsBackfillService.BackfillResult), 200)]
    [Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> BackfillCanonicalTags([FromQuery] string tenantId, System.Threading.CancellationToken ct)
    {
        // Tenant comes from the query, not the caller's identity, so an admin can target any
        // tenant; a blank value gets 400 before any work starts.
        if (string.IsNullOrWhiteSpace(tenantId))
            return BadRequest(new
            {
                error = "tenantId is required"
            });
        // The whole backfill runs inside the request, so its result is returned only once every
        // event has been processed.
        InboxCanonicalTagsBackfillService.BackfillResult result = await _backfillService.RunAsync(tenantId, ct);
        return Ok(result);
    }
}
