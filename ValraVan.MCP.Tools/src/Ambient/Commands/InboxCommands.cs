/*
 * Turns the authenticated HTTP caller into a ScopeContext and fetches a single inbox item by id
 * within that scope. InboxAgentScope.Resolve checks authentication, tenant and user id in that
 * order, failing with a coded Error at the first gap. InboxGetCommandTool calls it before doing
 * anything else, then parses the id, asks the inbox service for the item under the resolved scope
 * and maps the result with Map.
 */
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Resolves an unlocked <see cref="ScopeContext"/> from the current HTTP
/// principal for the inbox_* handlers, keeping inbox scoping tool-local.
/// </summary>
internal static class InboxAgentScope
{
    public static Result<ScopeContext> Resolve(
        IHttpContextAccessor httpContextAccessor,
        IIdentityProvider identityProvider)
    {
        var user = httpContextAccessor.HttpContext?.User;
        // A missing HttpContext and an unauthenticated identity both give auth_required, and the
        // `!= true` comparison treats a null Identity as unauthenticated too.
        if (user is null || user.Identity?.IsAuthenticated != true)
            return Result<ScopeContext>.Failure(new Error("auth_required", "Authentication required"));

        // The tenant is checked before the user id, so a principal lacking both claims reports
        // no_tenant rather than auth_required.
        var tenantId = identityProvider.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<ScopeContext>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // User id resolved through the unified identity contract.
        var userId = identityProvider.GetUserId(user);
        // A missing user id reuses the auth_required code, with its own message, so callers cannot
        // tell it from an unauthenticated request by code alone.
        if (string.IsNullOrEmpty(userId))
            return Result<ScopeContext>.Failure(new Error("auth_required", "Unable to determine caller identity"));

        // Caller email claim — recorded as questioner on open().
        var emailClaim = user.FindFirst("email")?.Value
            ?? user.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;

        // The email stays null when neither claim is present, and the client id is passed through
        // unchecked.
        return Result<ScopeContext>.Success(
            ScopeContext.FromAuthenticated(userId, tenantId, emailClaim,
                identityProvider.GetClientId(user), CallerChannel.Mcp));
    }
}

/// <summary>
/// Handler for MCP inbox_get command.
/// </summary>
public sealed partial class InboxGetCommandTool : IInboxGetCommandHandler
{
    private readonly IInboxService _inboxService;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<InboxGetCommandTool> _logger;

    public InboxGetCommandTool(
        IInboxService inboxService,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<InboxGetCommandTool> logger)
    {
        _inboxService = inboxService;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<Result<InboxGetResponse>> HandleAsync(
        InboxGetRequest request, CancellationToken cancellationToken = default)
    {
        // Scope comes first, so an unauthenticated caller sending a malformed id gets
        // auth_required, not invalid_id.
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (scopeResult.IsFailure)
            return Result<InboxGetResponse>.Failure(scopeResult.Error);

        // A value such as "abc" fails to parse and returns invalid_id without calling the inbox
        // service.
        if (!Guid.TryParse(request.Id, out var itemId))
            return Result<InboxGetResponse>.Failure(new Error(
                "invalid_id",
                $"'{request.Id}' is not a valid inbox item id (expected a GUID — use the id field from inbox_list)."));

        // UUID lookup, not Token resolution.
        var item = await _inboxService.GetByIdAsync(scopeResult.Value, itemId, cancellationToken).ConfigureAwait(false);
        // A null result covers both a missing item and one outside the caller's scope, and both
        // give the same error.
        if (item is null)
            return Result<InboxGetResponse>.Failure(new Error(
                "not_found",
                $"Inbox item '{request.Id}' not found (or not visible to the caller)."));

        _logger.LogDebug("inbox_get: returned item {ItemId}", request.Id);
        return Result<InboxGetResponse>.Success(Map(item));
    }
}
