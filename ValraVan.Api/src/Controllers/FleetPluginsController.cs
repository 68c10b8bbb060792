/*
 * Lets an admin switch one edge plugin on or off for the caller's tenant by saving the new state
 * through the enablement store. It then tells each user with a currently listed bridge that their
 * assignment changed. The tenant comes from the identity context, not from the request. The store
 * write is awaited before any notification is sent.
 */
using System.Security.Claims;
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Admin endpoints for the cognitive fleet — currently per-edge plugin
/// enablement. A toggle is durable (the store) and re-pushed to every
/// connected bridge user right away so the change takes effect without
/// waiting for the next authorize.
/// </summary>
[ApiController]
[Route("api/fleet")]
[Authorize(Policy = "AdminOnly")]
public sealed class FleetPluginsController : ControllerBase
{
    private ValraVan.Application.Abstractions.IEdgePluginEnablementStore _enablement;
    private ValraVan.Application.Abstractions.IBridgeAssignmentNotifier _notifier;
    private ValraVan.Application.Abstractions.IBridgeInspector _bridges;
    private ValraVan.UI.Abstractions.IIdentityContext _identity;
    private Microsoft.Extensions.Logging.ILogger<ValraVan.Api.Controllers.FleetPluginsController> _logger;
    public FleetPluginsController(ValraVan.Application.Abstractions.IEdgePluginEnablementStore enablement, ValraVan.Application.Abstractions.IBridgeAssignmentNotifier notifier, ValraVan.Application.Abstractions.IBridgeInspector bridges, ValraVan.UI.Abstractions.IIdentityContext identity, Microsoft.Extensions.Logging.ILogger<ValraVan.Api.Controllers.FleetPluginsController> logger)
    {
        _enablement = enablement;
        _notifier = notifier;
        _bridges = bridges;
        _identity = identity;
        _logger = logger;
    }

    [HttpPost("plugins/{plugin}/enabled")]
    public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.IActionResult> SetEnabled(string plugin, [Microsoft.AspNetCore.Mvc.FromBody] ValraVan.Api.Controllers.SetEdgePluginEnabledRequest request, System.Threading.CancellationToken ct)
    {
        string tenantId = _identity.TenantId;
        // A blank tenant or plugin stops here with 400, before anything is stored.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(plugin))
            return this.BadRequest(new
            {
                error = "tenant and plugin are required."
            });

        await _enablement.SetEnabledAsync(tenantId, plugin, request.Enabled, ct);

        // Users with several bridges, or with ids that differ only in case, appear once, so each
        // gets a single re-push. The snapshot is taken after the write, so it covers bridges
        // listed at that point.
        IEnumerable<string> users = _bridges.Snapshot()
            .Select(b => b.UserId)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (string userSub in users)
        {
            // A failed re-push for one user is logged and skipped, so the remaining users are
            // still notified and the request still returns 200. The stored toggle stays as
            // written.
            try
            {
                await _notifier.NotifyAssignmentChangedAsync(tenantId, userSub, ct);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Fleet: assignment re-push failed for {User}", userSub);
            }
        }

        _logger.LogInformation("Edge plugin '{Plugin}' {State} (tenant {Tenant}) via Fleet", plugin, request.Enabled ? "enabled" : "disabled", tenantId);
        return this.Ok(new
        {
            plugin,
            enabled = request.Enabled
        });
    }
}
