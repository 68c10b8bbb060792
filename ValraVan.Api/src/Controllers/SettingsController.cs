/*
 * Reads and saves the current user's preferences through the settings service, keyed by the user
 * id from the identity context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/settings")]
[Authorize]
public sealed class SettingsController : ControllerBase
{
    private readonly IUiSettingsService _settingsService;
    private readonly IIdentityContext _identity;

    public SettingsController(
        IUiSettingsService settingsService,
        IIdentityContext identity)
    {
        _settingsService = settingsService;
        _identity = identity;
    }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // Without a user id the empty string is used as the key.
        var prefs = await _settingsService.GetAsync(_identity.UserId ?? "", ct);
        return Ok(prefs);
    }

    [HttpPut]
    public async Task<IActionResult> Save([FromBody] UiUserPreferences preferences, CancellationToken ct)
    {
        await _settingsService.SaveAsync(_identity.UserId ?? "", preferences, ct);
        // Nothing is returned after saving, hence 204 instead of 200.
        return NoContent();
    }
}
