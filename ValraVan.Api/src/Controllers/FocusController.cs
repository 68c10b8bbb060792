/*
 * Serves read-only focus data to UI clients, looked up by a focus key or an item id. Attachment
 * reads are scoped by the caller's tenant from the identity context and answer 401 when there is
 * none. Timeline queries go to the replay reader after their options are normalised. The remaining
 * actions pass their arguments straight to the focus service. Where the service can return null,
 * that becomes 404; otherwise the service's data is returned with 200.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Replay;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Neutral focus endpoints are the stable URL UI projections should consume.
/// </summary>
[ApiController]
[Route("api/focus")]
[Authorize]
public sealed class FocusController : ControllerBase
{
    private IUiFocusService _focusService;
    private IFocusReplayReader _replayReader;
    private IFocusAttachmentStore _attachments;
    private IIdentityContext _identity;
    public FocusController(IUiFocusService focusService, IFocusReplayReader replayReader, IFocusAttachmentStore attachments, IIdentityContext identity)
    {
        _focusService = focusService;
        _replayReader = replayReader;
        _attachments = attachments;
        _identity = identity;
    }

    [HttpGet("{key}/attachments")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> ListAttachments(string key, System.Threading.CancellationToken ct)
    {
        string tenantId = _identity.TenantId;
        // An empty tenant stops the request with 401 before the store is asked.
        if (string.IsNullOrEmpty(tenantId))
            return Unauthorized();
        IReadOnlyList<ValraVan.Application.Abstractions.Focus.FocusAttachmentMetadata> list = await _attachments.ListAsync(tenantId, key, ct);
        return Ok(list);
    }

    [HttpGet("{key}/attachments/{name}")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetAttachment(string key, string name, System.Threading.CancellationToken ct)
    {
        string tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId))
            return Unauthorized();
        ValraVan.Application.Abstractions.Focus.FocusAttachmentRecord? record = await _attachments.GetAsync(tenantId, key, name, ct);
        if (record is null)
            return NotFound();
        // The stored content is text, so it is encoded as UTF-8 bytes for the file reply. A
        // missing content type falls back to text/plain, and the record's name becomes the
        // download file name.
        return File(System.Text.Encoding.UTF8.GetBytes(record.Content), record.ContentType ?? "text/plain", record.Name);
    }

    [HttpGet("{key}/timeline")]
    [ProducesResponseType(typeof(FocusTimeline), 200)]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetTimeline(string key, [FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] int limit = 500, [FromQuery] string? agentId = null, [FromQuery] bool excludeInference = false, System.Threading.CancellationToken ct = default)
    {
        // The limit is clamped to 1–5000, so 0 becomes 1 and 20000 becomes 5000. A blank agent id
        // is sent as null so whitespace is not used as a filter, and from and to pass through as
        // given, possibly null.
        FocusTimelineQuery query = new FocusTimelineQuery
        {
            From = from,
            To = to,
            Limit = Math.Clamp(limit, 1, 5000),
            AgentId = string.IsNullOrWhiteSpace(agentId) ? null : agentId,
            ExcludeInference = excludeInference
        };
        FocusTimeline timeline = await _replayReader.GetTimelineAsync(key, query, ct);
        return Ok(timeline);
    }

    [HttpGet("{key}")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetStatus(string key, System.Threading.CancellationToken ct)
    {
        // A null status from the service means nothing was found for the key and becomes 404.
        UiFocusStatusResponse? response = await _focusService.GetStatusAsync(key, ct);
        return response is null ? NotFound() : Ok(response);
    }

    [HttpGet("{key}/items")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetItems(string key, [FromQuery] int limit = 50, System.Threading.CancellationToken ct = default)
    {
        // Unlike the timeline, the limit here is passed through without clamping.
        UiFocusExploreData response = await _focusService.GetExploreAsync(key, limit, ct);
        return Ok(response);
    }

    [HttpGet("{key}/related-experiences")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetRelatedExperiences(string key, [FromQuery] int limit = 8, [FromQuery] string? queryHint = null, System.Threading.CancellationToken ct = default)
    {
        IReadOnlyList<UiSimilarResult> experiences = await _focusService.GetRelatedExperiencesAsync(key, limit, queryHint, ct);
        return Ok(experiences);
    }

    [HttpGet("drill/{id}")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> Drill(string id, [FromQuery] string itemKey, System.Threading.CancellationToken ct)
    {
        UiDrillResponse? response = await _focusService.DrillAsync(id, itemKey, ct);
        return response is null ? NotFound() : Ok(response);
    }

    [HttpGet("graph/{id}")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> TraverseGraph(string id, [FromQuery] int hops = 1, [FromQuery] int limit = 200, System.Threading.CancellationToken ct = default)
    {
        // hops and limit reach the service as given; a null reply becomes 404.
        UiGraphTraverseResponse? response = await _focusService.TraverseGraphAsync(id, hops, limit, ct);
        return response is null ? NotFound() : Ok(response);
    }

    [HttpGet("{key}/runs/{runId}/events")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> GetRunEvents(string key, string runId, [FromQuery] string? agentId, [FromQuery] int count = 200, System.Threading.CancellationToken ct = default)
    {
        // A missing agentId query value is sent as an empty string rather than null.
        IReadOnlyList<UiInferenceEventEntry> response = await _focusService.GetRunEventsAsync(key, agentId ?? "", runId, count, ct);
        return Ok(response);
    }

    [HttpGet("agents/names")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> ResolveAgentNames([FromQuery] string[] ids, System.Threading.CancellationToken ct)
    {
        // ids binds from repeated query keys, so ?ids=a&ids=b gives two entries.
        IReadOnlyList<UiAgentNameEntry> response = await _focusService.ResolveAgentNamesAsync(ids, ct);
        return Ok(response);
    }
}
