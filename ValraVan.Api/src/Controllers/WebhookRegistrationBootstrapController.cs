using System.Security.Cryptography;
using System.Text;
using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Webhook.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Anonymous at the auth layer; the shared header token is the only gate, checked before any tenant
/// or database work.
/// </summary>
[ApiController]
[Route("internal/webhooks")]
[AllowAnonymous]
public sealed class WebhookRegistrationBootstrapController : ControllerBase
{
    private readonly ValraVanDbContext _db;
    private readonly IConfiguration _configuration;
    private readonly IWorkspaceTenant _workspace;
    private readonly ILogger<WebhookRegistrationBootstrapController> _logger;

    public WebhookRegistrationBootstrapController(
        ValraVanDbContext db,
        IConfiguration configuration,
        IWorkspaceTenant workspace,
        ILogger<WebhookRegistrationBootstrapController> logger)
    {
        _db = db;
        _configuration = configuration;
        _workspace = workspace;
        _logger = logger;
    }

    [HttpGet("registrations")]
    public async Task<IActionResult> GetAll(
        [FromHeader(Name = "X-Bootstrap-Token")] string? token,
        CancellationToken ct)
    {
        var configuredToken = _configuration["Gateway:BootstrapToken"];
        // FixedTimeEquals on the UTF-8 bytes keeps comparison time independent of where the tokens
        // differ; an unset configured token refuses every caller rather than matching an empty
        // header.
        if (string.IsNullOrEmpty(configuredToken) || string.IsNullOrEmpty(token)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(configuredToken),
                Encoding.UTF8.GetBytes(token)))
            return Unauthorized();

        // The gateway decides TenantId from these rows, so only registrations stamped
        // with this instance's tenant pin are returned.
        //
        // Fail CLOSED: with no Tenant:Id pin there is no entitlement to apply. This
        // endpoint is AllowAnonymous, gated only by the shared bootstrap token, which
        // authenticates the caller but authorizes nothing about WHICH registrations it
        // may see. An instance with no pin is refused outright.
        var pinnedTenantId = _workspace.TenantId;
        if (string.IsNullOrWhiteSpace(pinnedTenantId))
        {
            _logger.LogError(
                "SECURITY: webhook bootstrap refused — this instance has no Tenant:Id pin, " +
                "so it cannot determine whose registrations the caller is entitled to. " +
                "Set Tenant:Id (the per-tenant container pin) or do not expose the bootstrap endpoint.");
            // 503 rather than 401: the caller authenticated, but this instance cannot serve anyone
            // until it is pinned.
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { error = "Instance is not pinned to a tenant; bootstrap is unavailable." });
        }

        // Both filters apply together, so an inactive registration is never handed out even when
        // it carries this tenant's id.
        var mine = await _db.WebhookRegistrations
            .AsNoTracking()
            .Where(r => r.IsActive && r.TenantId == pinnedTenantId)
            .ToListAsync(ct);

        // Active sources left out of the bootstrap: those never stamped with a
        // TenantId, plus any stamped as another tenant's.
        var withheld = await _db.WebhookRegistrations
            .AsNoTracking()
            .Where(r => r.IsActive && r.TenantId != pinnedTenantId)
            .Select(r => r.SourceId)
            .ToListAsync(ct);

        if (withheld.Count > 0)
            _logger.LogWarning(
                "Webhook bootstrap withheld {Count} active registration(s) not stamped with the instance tenant {PinnedTenantId}: {SourceIds}. " +
                "The gateway will not verify these sources.", withheld.Count, pinnedTenantId, string.Join(", ", withheld));

        return Ok(mine);
    }
}
