/*
 * Lists active inbox items for the signed-in caller. It reads the user from the current HTTP
 * context and rejects unauthenticated or tenant-less callers with a failed Result rather than an
 * exception. It then scopes the inbox service query to that tenant and user, passing the request's
 * filters and a bounded page size. Each returned item is mapped into an InboxListItem.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool: returns a limited list of active inbox items for the authenticated user's tenant.
/// </summary>
public sealed class InboxListCommandTool : IInboxListCommandHandler
{
    private readonly IInboxService _inboxService;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<InboxListCommandTool> _logger;

    public InboxListCommandTool(
        IInboxService inboxService,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<InboxListCommandTool> logger)
    {
        _inboxService = inboxService;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<Result<InboxListResponse?>> HandleAsync(
        InboxListRequest request,
        CancellationToken cancellationToken = default)
    {
        // HttpContext is null outside a request, and that case gives the same auth_required error
        // as an unauthenticated user.
        var user = _httpContextAccessor.HttpContext?.User;
        if (user is null || user.Identity?.IsAuthenticated != true)
            return Result<InboxListResponse?>.Failure(new Error("auth_required", "Authentication required"));

        var tenantId = _identityProvider.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<InboxListResponse?>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // A missing user id becomes an empty string, so the query still runs with tenant scope
        // alone.
        var userId = _identityProvider.GetUserId(user) ?? string.Empty;

        var scope = new ScopeContext
        {
            TenantId = tenantId,
            UserId = userId,
        };

        // Bounds the page size: a Limit of 0 or less becomes 1, 500 becomes 200, and 50 stays 50.
        var clampedLimit = Math.Clamp(request.Limit, 1, 200);

        var filter = new InboxFilter
        {
            Status = request.Status,
            Priority = request.Priority,
            ContentType = request.ContentType,
            Source = request.Source,
        };

        // Always the first page, so TotalCount can exceed the number of items.
        var result = await _inboxService.GetActiveAsync(scope, filter, page: 1, clampedLimit, cancellationToken)
            .ConfigureAwait(false);

        var items = result.Items
            .Select(it => new InboxListItem(
                it.Id,
                it.Title,
                it.Summary,
                it.Status,
                it.Priority,
                it.Source,
                it.ContentType,
                it.CreatedAt,
                it.CorrelationId,
                it.AggregateKey,
                it.AggregateChildCount,
                it.SuggestedOperation,
                it.Category))
            .ToList();

        // The response reports the clamped limit rather than the requested one, so a caller asking
        // for 500 sees 200.
        return Result<InboxListResponse?>.Success(
            new InboxListResponse(items, result.TotalCount, clampedLimit));
    }
}
