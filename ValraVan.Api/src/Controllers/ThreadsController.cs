/*
 * Exposes agent thread operations as authorized HTTP endpoints under api/threads. Each action
 * turns route, query or body values into a request object for IAgentThreadService and maps the
 * answer to an HTTP response. Actions whose service call returns a result object go through Match:
 * success becomes 200 or 204, and any failure goes to ToActionResult. Search and active listings
 * return the service value directly as 200. Only the session endpoint consults the identity
 * provider, stamping the caller's user and tenant onto the request before the service sees it.
 */
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ValraVan.Api.Extensions;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ThreadsController : ControllerBase
{
    private readonly IAgentThreadService _threadService;
    private readonly IIdentityProvider _identityProvider;

    public ThreadsController(IAgentThreadService threadService, IIdentityProvider identityProvider)
    {
        _threadService = threadService;
        _identityProvider = identityProvider;
    }

    [HttpPost("session")]
    [ProducesResponseType(typeof(ThreadDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ThreadDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<ThreadDto>> GetOrCreateThread(
        [FromBody] GetOrCreateThreadRequest request,
        CancellationToken cancellationToken)
    {
        // This overwrites any UserId sent in the body with the claim value, so a client-supplied
        // owner is never used. A caller whose claims carry no user ID is recorded as "anonymous"
        // rather than rejected.
        request.UserId = _identityProvider.GetUserId(HttpContext.User) ?? "anonymous";
        
        // TenantId must be present from claims - no fallback to "default" allowed
        var tenantId = _identityProvider.GetTenantId(HttpContext.User);
        // Both a null and an empty tenant return 400 here, before the service is called.
        if (string.IsNullOrEmpty(tenantId))
        {
            return BadRequest(new { Message = "Authenticated user has no tenant claim. Cannot proceed without tenant context." });
        }
        // Like UserId, the tenant from claims replaces anything the body supplied.
        request.TenantId = tenantId;

        var thread = await _threadService.GetOrCreateThreadAsync(request, cancellationToken);
        // This answers 200 whether the thread was found or newly created.
        return Ok(thread);
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(ThreadDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(void), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ThreadDetailDto>> GetById(string id, CancellationToken cancellationToken)
    {
        var result = await _threadService.GetThreadAsync(id, cancellationToken);
        return result.Match(
            onSuccess: Ok,
            onFailure: this.ToActionResult);
    }

    [HttpPost("{id}/changes")]
    [ProducesResponseType(typeof(ThreadDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(void), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(void), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<ThreadDto>> UpsertChange(
        string id,
        [FromBody] UpsertThreadChangeBody body,
        CancellationToken cancellationToken)
    {
        // The thread ID comes from the route rather than the body, and the remaining body fields
        // are copied one for one into the service request.
        var request = new UpsertThreadChangeRequest
        {
            ThreadId = id,
            Type = body.Type,
            FilePath = body.FilePath,
            Diff = body.Diff,
            Content = body.Content,
            ToolName = body.ToolName,
            LinesAdded = body.LinesAdded,
            LinesRemoved = body.LinesRemoved
        };

        var result = await _threadService.UpsertChangeAsync(request, cancellationToken);
        return result.Match(
            onSuccess: Ok,
            onFailure: this.ToActionResult);
    }

    [HttpGet]
    [ProducesResponseType(typeof(PagedResult<ThreadDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<PagedResult<ThreadDto>>> Search(
        [FromQuery] string? agentType,
        [FromQuery] string? status,
        [FromQuery] string? projectPath,
        [FromQuery] int? lastHours,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range paging is clamped instead of rejected. For example, page=0 becomes 1,
        // page=5000 becomes 1000, pageSize=0 becomes 1 and pageSize=500 becomes 100, so the
        // service never receives a page size above 100.
        page = Math.Clamp(page, 1, 1000);
        pageSize = Math.Clamp(pageSize, 1, 100);

        var request = new SearchThreadsRequest
        {
            AgentType = agentType,
            Status = Enum.TryParse<ThreadStatus>(status, true, out var parsedStatus) ? parsedStatus : null,
            ProjectPath = projectPath,
            LastHours = lastHours,
            Page = page,
            PageSize = pageSize
        };

        var result = await _threadService.SearchThreadsAsync(request, cancellationToken);
        return Ok(result);
    }

    [HttpGet("active")]
    [ProducesResponseType(typeof(List<ThreadDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<ThreadDto>>> GetActive(
        [FromQuery] string? projectPath,
        CancellationToken cancellationToken)
    {
        // projectPath is optional and is passed through unchanged, including when it is null.
        var result = await _threadService.GetActiveThreadsAsync(projectPath, cancellationToken);
        return Ok(result);
    }

    [HttpPost("{id}/summarize")]
    [ProducesResponseType(typeof(SummarizeThreadResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(void), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<SummarizeThreadResult>> Summarize(
        string id,
        [FromBody] SummarizeThreadBody? body,
        CancellationToken cancellationToken)
    {
        // The body may be omitted entirely, in which case CreateExperience falls back to false and
        // ExperienceCategory to null.
        var request = new SummarizeThreadRequest
        {
            ThreadId = id,
            CreateExperience = body?.CreateExperience ?? false,
            ExperienceCategory = body?.ExperienceCategory
        };

        var result = await _threadService.SummarizeThreadAsync(request, cancellationToken);
        return result.Match(
            onSuccess: Ok,
            onFailure: this.ToActionResult);
    }

    [HttpPost("{id}/link/{experienceId}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(void), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> LinkExperience(
        string id,
        string experienceId,
        CancellationToken cancellationToken)
    {
        var result = await _threadService.LinkExperienceAsync(id, experienceId, cancellationToken);
        // Success returns 204 with no body, and failures go through ToActionResult as in the other
        // result-based actions.
        return result.Match(
            onSuccess: NoContent,
            onFailure: this.ToActionResult);
    }

    [HttpPost("{id}/close")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(void), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Close(string id, CancellationToken cancellationToken)
    {
        var result = await _threadService.CloseThreadAsync(id, cancellationToken);
        return result.Match(
            onSuccess: NoContent,
            onFailure: this.ToActionResult);
    }
}

/// <summary>
/// This is the JSON body for posting a change; the owning thread comes from the route, and the
/// nullable line counts let a change omit them.
/// </summary>
public class UpsertThreadChangeBody
{
    public ChangeType Type { get; set; }
    public string? FilePath { get; set; }
    public string? Diff { get; set; }
    public string? Content { get; set; }
    public string? ToolName { get; set; }
    public int? LinesAdded { get; set; }
    public int? LinesRemoved { get; set; }
}

public class SummarizeThreadBody
{
    public bool CreateExperience { get; set; }
    public string? ExperienceCategory { get; set; }
}
