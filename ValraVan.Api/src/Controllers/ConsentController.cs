using ValraVan.Api.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// REST endpoints for administrating consent rules.
/// </summary>
[ApiController]
[Route("api/consent")]
[Authorize]
public sealed class ConsentController : ControllerBase
{
    private readonly IUiConsentService _consentService;
    private readonly IConsentRuleMerger _ruleMerger;
    private readonly PluginDetailScopeResolver _scope;

    /// <summary>
    /// All come from dependency injection. Rule listing and removal go through the UI service,
    /// while effective rules come from the merger, for the caller's user and tenant.
    /// </summary>
    public ConsentController(IUiConsentService consentService, IConsentRuleMerger ruleMerger, PluginDetailScopeResolver scope)
    {
        _consentService = consentService;
        _ruleMerger = ruleMerger;
        _scope = scope;
    }

    [HttpGet("rules")]
    public async Task<IActionResult> GetRules(CancellationToken ct)
    {
        var rules = await _consentService.ListAllAsync(ct);
        return Ok(rules);
    }

    /// <summary>
    /// Returns the merged rule set for one plugin. Enums are sent as their names rather than
    /// numbers, and a null Operation stays null.
    /// </summary>
    [HttpGet("rules/effective/{pluginName}")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetEffectiveRules(string pluginName, CancellationToken ct)
    {
        // The rules POST saved for the caller's user and tenant; without a scope, the global slot.
        var scope = await _scope.ResolveAsync();
        var rules = scope is not null
            ? await _ruleMerger.GetEffectiveRulesAsync(pluginName, scope.UserId, scope.TenantId, ct)
            : await _ruleMerger.GetEffectiveRulesAsync(pluginName, ct);
        return Ok(rules.Select(r => new
        {
            r.PluginName,
            r.Capability,
            Operation = r.Operation?.ToString(),
            r.OperationString,
            Level = r.Level.ToString(),
            Source = r.Source.ToString(),
            r.Specificity,
            r.ExpiresAt
        }));
    }

    [HttpPost("rules")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> AddRule([FromBody] UiAddConsentRuleRequest request, CancellationToken ct)
    {
        // Only ArgumentException becomes a 400 with its message as the error text. Any other
        // exception from the service propagates unchanged.
        try
        {
            await _consentService.AddRuleAsync(request, ct);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { ok = false, error = ex.Message });
        }

        return Ok(new { ok = true, message = "Admin rule saved" });
    }

    [HttpDelete("rules")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> RemoveRule(
        [FromQuery] string? pluginName,
        [FromQuery] string? capability,
        [FromQuery] string? operation,
        CancellationToken ct)
    {
        // Removes only the rule of the tier POST adds to (User); no plugin, capability or operation
        // addresses the wildcard, as in POST. A rule from another source is left in place.
        await _consentService.RemoveRuleAsync(pluginName!, capability!, operation, UiConsentRuleSource.User, ct);
        return Ok(new { ok = true });
    }

    [HttpGet("plugins")]
    public async Task<IActionResult> GetPluginNames(CancellationToken ct)
    {
        var names = await _consentService.GetPluginNamesAsync(ct);
        return Ok(names);
    }
}
