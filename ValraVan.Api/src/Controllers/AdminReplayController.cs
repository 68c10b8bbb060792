using ValraVan.Application.Abstractions.Services;
using ValraVan.SharedKernel;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Replay job API for admins. Replay dispatches historical inbox events back through
/// the dispatch pipeline — creating new reactor/activity/LLM/finality side effects.
/// Admin-gated because this can cause real-world actions in downstream systems.
/// </summary>
[ApiController]
[Route("api/admin/replay")]
[Authorize(Policy = "AdminOnly")]
public sealed class AdminReplayController : ControllerBase
{
    private readonly IReplayJobService _svc;

    public AdminReplayController(IReplayJobService replayJobService)
    {
        _svc = replayJobService;
    }

    /// <summary>Start a replay job (async — returns the job ID immediately).</summary>
    [HttpPost]
    [ProducesResponseType(typeof(ReplayJobResponse), StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> StartReplay([FromBody] ReplayRequest request, CancellationToken ct)
    {
        var actorId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                      ?? User.FindFirst("sub")?.Value
                      ?? "unknown";

        try
        {
            var res = await _svc.StartAsync(request, actorId, ct);
            // [E4-3] a replay that selected no events no longer reports 202 for a
            // job that was never persisted — it is an immediately Completed no-op.
            return res.EventCount != 0 ? Accepted(res) : Ok(res);
        }
        catch (Exception ex)
        {
            return Problem(statusCode: StatusCodes.Status500InternalServerError,
                title: "Replay job failed",
                detail: ExceptionSanitizer.Sanitize(ex));
        }
    }

    /// <summary>Get the status of a replay job. E2-5.</summary>
    [HttpGet("{jobId}/status")]
    [ProducesResponseType(typeof(ReplayJobStatus), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetReplayStatus(string jobId, CancellationToken ct)
    {
        var status = await _svc.GetStatusAsync(jobId, ct);
        return status is not null
            ? Ok(status)
            : Problem(statusCode: StatusCodes.Status404NotFound, title: "Replay job not found", detail: jobId);
    }

    /// <summary>List recent replay jobs. E2-5.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(List<ReplayJobSummary>), StatusCodes.Status200OK)]
    public async Task<IActionResult> ListReplayJobs([FromQuery] int limit = 20, CancellationToken ct = default)
    {
        var jobs = await _svc.ListAsync(limit, ct);
        return Ok(jobs);
    }

    /// <summary>Update replay job progress — used by WorkerHostedService to persist real-time status.</summary>
    [HttpPost("{jobId}/progress")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateProgress(
        string jobId,
        [FromBody] ReplayProgressUpdate update,
        CancellationToken ct)
    {
        // [E3-6] Do NOT trust a caller-supplied UserId — that let one admin rewrite
        // another's job. The actor comes from the authenticated principal, and the
        // service only touches jobs that actor owns.
        var actorId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                      ?? User.FindFirst("sub")?.Value
                      ?? "unknown";

        var result = await _svc.UpdateProgressAsync(jobId, actorId, update, ct);
        return result switch
        {
            ReplayProgressResult.Updated => NoContent(),
            ReplayProgressResult.NotFound => Problem(statusCode: StatusCodes.Status404NotFound, title: "Replay job not found", detail: jobId),
            ReplayProgressResult.Forbidden => Problem(statusCode: StatusCodes.Status403Forbidden, title: "Forbidden",
                detail: "You can only update progress on your own replay jobs"),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>Cancel a running or paused replay job. E2-5.</summary>
    [HttpDelete("{jobId}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> CancelReplay(string jobId, CancellationToken ct)
    {
        var cancelled = await _svc.CancelAsync(jobId, ct);
        return cancelled
            ? NoContent()
            : Problem(statusCode: StatusCodes.Status404NotFound, title: "Replay job not found", detail: jobId);
    }
}
