/*
 * Serves authenticated agent endpoints on top of the UI agent service. The list endpoints take the
 * user from the identity context and pass an empty string when it has none. Rename and borrowable
 * updates forward the route id and body value to the service and return 204. The admin-only config
 * push builds an override from the request and hands it to the bridge gateway, so delivery to the
 * agent happens outside this controller.
 */
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/agents")]
[Authorize]
public sealed class AgentsController : ControllerBase
{
    private readonly IUiAgentService _agentService;
    private readonly IIdentityContext _identity;
    private readonly IBridgeGateway _bridgeGateway;

    public AgentsController(IUiAgentService agentService, IIdentityContext identity, IBridgeGateway bridgeGateway)
    {
        _agentService = agentService;
        _identity = identity;
        _bridgeGateway = bridgeGateway;
    }

    [HttpGet]
    public async Task<IActionResult> GetByUser([FromQuery] string? userId, CancellationToken ct)
    {
        // The user ID comes from the identity context, not from the query string, and falls back
        // to an empty string.
        var agents = await _agentService.GetByUserAsync(_identity.UserId ?? "", ct);
        return Ok(agents);
    }

    [HttpGet("available")]
    public async Task<IActionResult> GetAvailable([FromQuery] string? userId, CancellationToken ct)
    {
        var agents = await _agentService.GetAvailableAsync(_identity.UserId ?? "", ct);
        return Ok(agents);
    }

    [HttpPut("{id}/name")]
    public async Task<IActionResult> UpdateName(string id, [FromBody] UpdateNameRequest request, CancellationToken ct)
    {
        await _agentService.UpdateFriendlyNameAsync(id, request.FriendlyName, ct);
        return NoContent();
    }

    [HttpPut("{id}/borrowable")]
    public async Task<IActionResult> UpdateBorrowable(string id, [FromBody] UpdateBorrowableRequest request, CancellationToken ct)
    {
        await _agentService.UpdateBorrowableAsync(id, request.Borrowable, ct);
        return NoContent();
    }

    [HttpPost("{id}/config")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> PushConfig(string id, [FromBody] PushAgentConfigRequest request, CancellationToken ct)
    {
        // Each request field maps one-to-one onto the override record, so a field left null in the
        // request stays null in the pushed override.
        var configOverride = new AgentConfigOverride(
            Model: request.Model,
            MaxTokens: request.MaxTokens,
            Temperature: request.Temperature,
            SystemPrompt: request.SystemPrompt,
            Skills: request.Skills);

        // Sending through the gateway is awaited, but the response is 202 because the agent
        // applies the change later.
        await _bridgeGateway.SendConfigUpdateAsync(id, configOverride, ct);
        // The echo replaces any non-empty system prompt with "(set)" and an empty or null one with
        // null. For example, "You are terse" is echoed as "(set)", so the prompt text never goes
        // back to the client.
        return Accepted(new { agentId = id, config = new { request.Model, request.MaxTokens, request.Temperature, SystemPrompt = string.IsNullOrEmpty(request.SystemPrompt) ? (string?)null : "(set)", request.Skills } });
    }
}
