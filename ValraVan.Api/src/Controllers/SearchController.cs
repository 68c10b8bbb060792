/*
 * Runs a search or lists recent entries through the UI search service, each with an optional
 * category filter and a limit of 20 by default.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/search")]
[Authorize]
public sealed class SearchController : ControllerBase
{
    private readonly IUiSearchService _searchService;

    public SearchController(IUiSearchService searchService)
    {
        _searchService = searchService;
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] string query,
        [FromQuery] int limit = 20,
        [FromQuery] string? category = null,
        CancellationToken ct = default)
    {
        var result = await _searchService.SearchAsync(query, limit, category, ct);
        // A null result from the service is reported as 404, not as an empty result.
        return result is null ? NotFound() : Ok(result);
    }

    [HttpGet("recent")]
    public async Task<IActionResult> Recent(
        [FromQuery] int limit = 20,
        [FromQuery] string? category = null,
        CancellationToken ct = default)
    {
        var results = await _searchService.ListRecentAsync(limit, category, ct);
        // The recent list is returned as is, empty or not.
        return Ok(results);
    }
}
