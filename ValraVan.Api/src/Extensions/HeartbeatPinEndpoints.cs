using System.Security.Claims;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions;
using Microsoft.AspNetCore.Http.HttpResults;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Per-user "pin a bridge agent" surface for the chat dock.
/// Mounted on /api/heartbeat/pin.
///
/// Endpoints:
/// * GET    /api/heartbeat/pin            — read current pin (null if unpinned)
/// * POST   /api/heartbeat/pin            — set pin
/// * DELETE /api/heartbeat/pin            — clear pin
///
/// Auth: uses <c>IIdentityContext</c>. Requires an authenticated request
/// with non-empty user and tenant ids.
/// </summary>
public static class HeartbeatPinEndpoints
{
    /// <summary>
    /// Maps the per-user pin routes. Every handler repeats the same identity check before touching
    /// the store.
    /// </summary>
    public static void MapHeartbeatPin(this IEndpointRouteBuilder app)
    {
        // The group only requires authentication; tenant and user ids are still checked per
        // handler because an authenticated identity may lack them.
        var group = app.MapGroup("/api/heartbeat/pin").RequireAuthorization();

        group.MapGet("", async (
            IIdentityContext identity,
            IUserBridgePinStore pins,
            IAgentRegistry agents) =>
        {
            if (!identity.IsAuthenticated || string.IsNullOrEmpty(identity.UserId)
                || string.IsNullOrEmpty(identity.TenantId))
                return Results.Unauthorized();
            // Pins are keyed by tenant and user together, so the same user id in another tenant
            // has a separate pin.
            var agentId = await pins.GetAsync(identity.TenantId!, identity.UserId!);
            if (string.IsNullOrEmpty(agentId))
                return Results.Json(new { agentId = (string?)null, agentName = (string?)null, isLive = false });

            // A pinned agent that has since left the registry still reports its id, with a null
            // name and isLive false.
            var card = await agents.GetAsync(agentId);
            return Results.Json(new
            {
                agentId,
                agentName = card?.FriendlyName ?? card?.Name,
                isLive    = card is { Status: AgentStatus.Online },
            });
        });

        group.MapPost("", async (
            PinRequest body,
            IIdentityContext identity,
            IUserBridgePinStore pins,
            IAgentRegistry agents) =>
        {
            if (!identity.IsAuthenticated || string.IsNullOrEmpty(identity.UserId)
                || string.IsNullOrEmpty(identity.TenantId))
                return Results.Unauthorized();

            if (string.IsNullOrWhiteSpace(body.AgentId))
                return Results.BadRequest(new { error = "agentId required" });

            // Validate the target agent exists AND is owned by this user;
            // pinning someone else's agent is rejected with 403.
            var card = await agents.GetAsync(body.AgentId);
            // An unknown agent gives 404 before the ownership check, so 403 is returned only for
            // agents that exist.
            if (card is null) return Results.NotFound(new { error = "agent not found" });
            // Ownership compares user ids by exact, case-sensitive match; the agent's tenant is
            // not compared.
            if (!string.Equals(card.UserId, identity.UserId, StringComparison.Ordinal))
                return Results.Forbid();  // 403

            // SetAsync is called only after both the existence check and the ownership check
            // succeed.
            await pins.SetAsync(identity.TenantId!, identity.UserId!, body.AgentId);
            return Results.Ok(new { agentId = body.AgentId, agentName = card.FriendlyName ?? card.Name });
        });

        group.MapDelete("", async (
            IIdentityContext identity,
            IUserBridgePinStore pins) =>
        {
            if (!identity.IsAuthenticated || string.IsNullOrEmpty(identity.UserId)
                || string.IsNullOrEmpty(identity.TenantId))
                return Results.Unauthorized();
            // Clearing is answered with 204 whether or not a pin existed.
            await pins.ClearAsync(identity.TenantId!, identity.UserId!);
            return Results.NoContent();
        });
    }

    public sealed record PinRequest(string? AgentId);
}
