/*
 * Exposes plugin listing, detail, enable and disable, and saving of configuration, credentials and
 * operation consent by passing each call to the UI plugin list or detail service. Read and toggle
 * results map a missing plugin to 404, while the save endpoints turn a returned error string into
 * 400 with that text and a null result into 200.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/plugins")]
[Authorize]
public sealed class PluginsController : ControllerBase
{
    private readonly IUiPluginListService _pluginListService;
    private readonly IUiPluginDetailService _pluginDetailService;

    public PluginsController(
        IUiPluginListService pluginListService,
        IUiPluginDetailService pluginDetailService)
    {
        _pluginListService = pluginListService;
        _pluginDetailService = pluginDetailService;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var types = await _pluginListService.GetAllAsync(ct);
        return Ok(types);
    }

    [HttpGet("{key}")]
    public async Task<IActionResult> GetDetail(string key, CancellationToken ct)
    {
        var detail = await _pluginDetailService.GetDetailAsync(key, ct);
        // A null detail means no plugin answers to the key.
        return detail is null ? NotFound() : Ok(detail);
    }

    [HttpPost("{name}/enable")]
    public async Task<IActionResult> Enable(string name, CancellationToken ct)
    {
        var success = await _pluginListService.EnablePluginAsync(name, ct);
        // The service returns false when no plugin by that name is found, which becomes 404 here.
        return success ? Ok() : NotFound();
    }

    [HttpPost("{name}/disable")]
    public async Task<IActionResult> Disable(string name, CancellationToken ct)
    {
        var success = await _pluginListService.DisablePluginAsync(name, ct);
        return success ? Ok() : NotFound();
    }

    [HttpPut("{key}/config")]
    public async Task<IActionResult> SaveConfig(
        string key,
        [FromBody] UiSaveConfigRequest request,
        CancellationToken ct)
    {
        // The service signals failure by returning a message rather than throwing; null means the
        // save succeeded.
        var error = await _pluginDetailService.SaveConfigAsync(request, ct);
        return error is null ? Ok() : BadRequest(new { error });
    }

    [HttpPut("{key}/credentials")]
    public async Task<IActionResult> SaveCredentials(
        string key,
        [FromBody] UiSaveCredentialsRequest request,
        CancellationToken ct)
    {
        var error = await _pluginDetailService.SaveCredentialsAsync(request, ct);
        return error is null ? Ok() : BadRequest(new { error });
    }

    [HttpPut("{key}/consent")]
    public async Task<IActionResult> SetConsent(
        string key,
        [FromBody] UiSetOperationConsentRequest request,
        CancellationToken ct)
    {
        var error = await _pluginDetailService.SetOperationConsentAsync(request, ct);
        // Same error-string convention as the config and credentials saves.
        return error is null ? Ok() : BadRequest(new { error });
    }
}
