/*
 * Exposes experience records over HTTP to authenticated callers by forwarding route, query and
 * body values to the injected experience service and turning its replies into HTTP responses.
 * Single-item operations get back a result that holds either a value or an error. Match sends the
 * value to a success response and the error to the ToActionResult extension, which picks the
 * status. List endpoints clamp paging and limits before calling the service. The admin-only
 * re-embed action reports batch progress so a caller can resume from a given page.
 */
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Api.Extensions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ExperiencesController : ControllerBase
{
    private readonly IExperienceService _experienceService;

    public ExperiencesController(IExperienceService experienceService)
    {
        _experienceService = experienceService;
    }

    [HttpPost]
    public async Task<ActionResult<ExperienceDto>> Create(
        [FromBody] CreateExperienceRequest request,
        CancellationToken cancellationToken)
    {
        // On success the reply is 201 with a Location built from GetById and the new Id, so
        // renaming GetById or its id parameter changes that link.
        var result = await _experienceService.CreateExperienceAsync(request, cancellationToken);

        return result.Match<ActionResult>(
            exp => CreatedAtAction(nameof(GetById), new { id = exp.Id }, exp),
            err => this.ToActionResult(err));
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ExperienceDto>> GetById(
        string id,
        CancellationToken cancellationToken)
    {
        var result = await _experienceService.GetExperienceAsync(id, cancellationToken);

        return result.Match<ActionResult>(
            exp => Ok(exp),
            err => this.ToActionResult(err));
    }

    [HttpGet("category/{category}")]
    public async Task<ActionResult<List<ExperienceDto>>> GetByCategory(
        string category,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Over-long categories are rejected before any clamping or service call.
        if (category.Length > 100)
            return Problem("Category must not exceed 100 characters", statusCode: 400);

        // Out-of-range paging is pulled into range rather than rejected: page 0 becomes 1 and
        // pageSize 500 becomes 100.
        page = Math.Clamp(page, 1, 10000);
        pageSize = Math.Clamp(pageSize, 1, 100);

        var experiences = await _experienceService.GetByCategoryAsync(category, page, pageSize, cancellationToken);
        return Ok(experiences);
    }

    [HttpGet("top")]
    public async Task<ActionResult<List<ExperienceDto>>> GetTop(
        [FromQuery] int limit = 10,
        [FromQuery] string? category = null,
        CancellationToken cancellationToken = default)
    {
        // A limit of 0 becomes 1 and 250 becomes 100; a null category is passed on unchanged.
        limit = Math.Clamp(limit, 1, 100);

        var experiences = await _experienceService.GetTopExperiencesAsync(limit, category, cancellationToken);
        return Ok(experiences);
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<ExperienceDto>> Update(
        string id,
        [FromBody] UpdateExperienceRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _experienceService.UpdateExperienceAsync(id, request, cancellationToken);

        return result.Match<ActionResult>(
            exp => Ok(exp),
            err => this.ToActionResult(err));
    }

    [HttpPost("{id}/recall")]
    public async Task<IActionResult> RecordRecall(
        string id,
        CancellationToken cancellationToken)
    {
        var result = await _experienceService.RecordRecallAsync(id, cancellationToken);

        // This result carries no value, so the success branch takes no argument and echoes the id
        // in a small message object.
        return result.Match<ActionResult>(
            () => Ok(new { message = "Recall recorded", id }),
            err => this.ToActionResult(err));
    }

    [HttpPost("{id}/feedback")]
    public async Task<IActionResult> RecordFeedback(
        string id,
        [FromBody] FeedbackRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _experienceService.RecordFeedbackAsync(id, request.IsPositive, cancellationToken);

        return result.Match<ActionResult>(
            () => Ok(new { message = "Feedback recorded", id, request.IsPositive }),
            err => this.ToActionResult(err));
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(
        string id,
        CancellationToken cancellationToken)
    {
        // The lookup makes an unknown id yield the error mapped by ToActionResult instead of a
        // 204. The delete call's own outcome is not inspected, so once the lookup succeeds the
        // reply is 204.
        var result = await _experienceService.GetExperienceAsync(id, cancellationToken);
        if (result.IsFailure)
            return this.ToActionResult(result.Error);

        await _experienceService.DeleteExperienceAsync(id, cancellationToken);
        return NoContent();
    }

    [HttpPost("re-embed-all")]
    [Authorize(Roles = "admin,ValraVan-admin")]
    public async Task<IActionResult> ReEmbedAll(
        [FromQuery] int batchSize = 50,
        [FromQuery] int maxTotal = 0,
        [FromQuery] int startPage = 1,
        CancellationToken cancellationToken = default)
    {
        // The three paging values reach the service unclamped; resumeFromPage in the reply tells a
        // follow-up call where to continue.
        var result = await _experienceService.ReEmbedAllAsync(batchSize, maxTotal, startPage, cancellationToken: cancellationToken);

        return Ok(new
        {
            message = result.Truncated
                ? "Re-embedding capped — work remains"
                : "Re-embedding completed",
            processed = result.Processed,
            errors = result.Errors,
            remaining = result.Remaining,
            truncated = result.Truncated,
            resumeFromPage = result.ResumeFromPage
        });
    }
}

public sealed partial record FeedbackRequest;
