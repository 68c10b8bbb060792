/*
 * Exposes the authenticated caller's inbox over HTTP, resolving every request to an interactive
 * scope from the identity context and passing it to the inbox service. Resolve, approve and reject
 * first run the approval gate on the item and return 403 before calling the service when the item
 * needs approval and the caller is not an approver. Defer and execute-operation map the service's
 * Success flag to 200 or 400, while the other actions return 200 with whatever the service yields.
 * Operations go through a separate UI inbox service that takes plain string ids.
 */
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/inbox")]
[Authorize]
public sealed class InboxController : ControllerBase
{
    private readonly IInboxService _inbox;
    private readonly IIdentityContext _identity;
    private readonly IUiInboxService _uiInbox;
    private readonly IInboxApprovalGate _gate;

    public InboxController(IInboxService inbox, IIdentityContext identity,
        IUiInboxService uiInbox, IInboxApprovalGate gate)
    {
        _inbox = inbox;
        _identity = identity;
        _uiInbox = uiInbox;
        _gate = gate;
    }

    /// <summary>
    /// When an item requires approval, only listed approvers may consume it.
    /// Returns a 403 result otherwise; null when the caller may proceed.
    /// </summary>
    private async Task<IActionResult?> ApprovalDeniedAsync(Guid id, CancellationToken ct)
    {
        var item = await _inbox.GetByIdAsync(GetScope(), id, ct);
        // An unknown id is not denied here, so the calling action still goes on to the service,
        // which decides how a missing item is reported.
        if (item is null) return null;
        // Both conditions must hold for a denial: an item that needs no approval, or one the
        // caller can approve, passes with null.
        var decision = await _gate.EvaluateForItemAsync(item, ct);
        return decision.RequiresApproval && !decision.CallerCanApprove
            ? StatusCode(403, new { error = "approval_required", message = "You are not an approver for this item." })
            : null;
    }

    /// <summary>
    /// Page and pageSize default to 1 and 20 and are forwarded unchecked, so any range limits rest
    /// with the service.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetActive(
        string? status,
        string? priority,
        string? category,
        int page = 1,
        int pageSize = 20,
        CancellationToken ct = default)
    {
        var filter = new InboxFilter { Status = status, Priority = priority, Category = category };
        var result = await _inbox.GetActiveAsync(GetScope(), filter, page, pageSize, ct);
        return Ok(result);
    }

    [HttpGet("count")]
    public async Task<IActionResult> GetCount(CancellationToken ct)
    {
        var count = await _inbox.GetUnreadCountAsync(GetScope(), ct);
        return Ok(new { count });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken ct)
    {
        var item = await _inbox.GetByIdAsync(GetScope(), id, ct);
        return item is not null ? Ok(item) : NotFound();
    }

    [HttpGet("{id:guid}/timeline")]
    public async Task<IActionResult> GetTimeline(Guid id, int limit = 50, CancellationToken ct = default)
    {
        var timeline = await _inbox.GetTimelineAsync(GetScope(), id, limit, ct);
        return Ok(timeline);
    }

    [HttpPost("{id:guid}/acknowledge")]
    public async Task<IActionResult> Acknowledge(Guid id, CancellationToken ct)
    {
        var result = await _inbox.AcknowledgeAsync(GetScope(), id, ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/resolve")]
    public async Task<IActionResult> Resolve(Guid id, [FromBody] ResolveRequest request, CancellationToken ct)
    {
        // The gate builds its own scope and loads the item, so the scope is built once for the
        // check and again for the action below.
        var gate = await ApprovalDeniedAsync(id, ct);
        if (gate is not null) return gate;
        var result = await _inbox.ResolveAsync(GetScope(), id, request, ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/approve")]
    public async Task<IActionResult> Approve(Guid id, [FromBody] ApproveInboxRequest request, CancellationToken ct)
    {
        var gate = await ApprovalDeniedAsync(id, ct);
        if (gate is not null) return gate;
        // A missing body or OTP code becomes an empty string, so the service always receives a
        // non-null code.
        var result = await _inbox.ApproveAsync(GetScope(), id, request?.OtpCode ?? "", ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, [FromBody] RejectInboxRequest request, CancellationToken ct)
    {
        var gate = await ApprovalDeniedAsync(id, ct);
        if (gate is not null) return gate;
        // The reason stays null when the body or its Reason is absent.
        var result = await _inbox.RejectAsync(GetScope(), id, request?.Reason, ct);
        return Ok(result);
    }

    [HttpPost("{id:guid}/defer")]
    public async Task<IActionResult> Defer(Guid id, [FromBody] DeferInboxRequest request, CancellationToken ct)
    {
        var result = await _inbox.DeferAsync(GetScope(), id, request?.Note, ct);
        // Unlike acknowledge and resolve, a failed defer is surfaced as 400 carrying the result
        // body.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpPost("{id:guid}/execute-operation")]
    public async Task<IActionResult> ExecuteOperation(Guid id, [FromBody] ExecuteOperationRequest request, CancellationToken ct)
    {
        var scope = GetScope();
        // The UI service takes the id in string form plus the user and tenant ids unpacked from
        // the scope, not the scope itself.
        var result = await _uiInbox.ExecuteOperationAsync(
            id.ToString(), scope.UserId, scope.TenantId, request?.Operation, ct);
        return result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>
    /// Built anew on each call from the current identity; every action depends on it for the user
    /// and tenant it acts on.
    /// </summary>
    private Plugin.Abstractions.ScopeContext GetScope() =>
        _identity.ToInteractiveScope();
}
