/*
 * Serves UI data under api/ui to authorized callers. Layout requests go to the layout service, and
 * landscape and archive requests go to the landscape service, with the cancellation token
 * forwarded each time.
 */
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/ui")]
[Authorize]
public sealed class UiController : ControllerBase
{
    private readonly IUiLayoutService _layoutService;
    private readonly IUiLandscapeService _landscapeService;

    public UiController(
        IUiLayoutService layoutService,
        IUiLandscapeService landscapeService)
    {
        _layoutService = layoutService;
        _landscapeService = landscapeService;
    }

    [HttpGet("layout")]
    public async Task<IActionResult> GetLayout(CancellationToken ct)
    {
        var data = await _layoutService.GetLayoutDataAsync(ct);
        return Ok(data);
    }

    [HttpGet("landscape")]
    public async Task<IActionResult> GetLandscape(CancellationToken ct)
    {
        var result = await _landscapeService.GetLandscapeAsync(ct);
        // A null landscape becomes 404, whereas layout and archive are returned as 200 whatever
        // the service gives back.
        return result is not null ? Ok(result) : NotFound();
    }

    [HttpGet("landscape/archive")]
    public async Task<IActionResult> GetArchive(CancellationToken ct)
    {
        var archive = await _landscapeService.GetArchiveAsync(ct);
        return Ok(archive);
    }
}
