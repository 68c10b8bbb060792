using System.Security.Claims;
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Default implementation of <see cref="IWorkflowListCommandHandler"/>. Picks
/// the tenant from the authenticated principal (NEVER from the request body),
/// then queries the cases store.
/// </summary>
public sealed class WorkflowListCommandTool : IWorkflowListCommandHandler
{
    private readonly IWorkflowReadStore       _cases;
    private readonly IIdentityProvider        _identity;
    private readonly IHttpContextAccessor     _http;

    public WorkflowListCommandTool(
        IWorkflowReadStore     cases,
        IIdentityProvider      identity,
        IHttpContextAccessor   http)
    {
        _cases       = cases;
        _identity    = identity;
        _http        = http;
    }

    public async Task<Result<WorkflowListResponse>> HandleAsync(
        WorkflowListRequest        request,
        CancellationToken          ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Without an HttpContext (e.g. a non-HTTP transport) the caller is treated as
        // unauthenticated.
        ClaimsPrincipal? principal = _http.HttpContext?.User;
        if (principal is null || principal.Identity?.IsAuthenticated != true)
            return Result<WorkflowListResponse>.Failure(new Error(
                "auth_required", "Authentication required"));

        // The tenant comes only from the principal; an empty or missing value is refused so the
        // query can never run unscoped.
        string? tenant = _identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tenant))
            return Result<WorkflowListResponse>.Failure(new Error(
                "no_tenant", "Authenticated user has no tenant claim"));

        WorkflowStatus? statusFilter = null;
        // Blank or whitespace status means no filter; otherwise names match case-insensitively, so
        // "running" and "Running" are equivalent.
        if (!string.IsNullOrWhiteSpace(request.Status))
        {
            // Enum.TryParse also accepts numeric strings such as "1".
            if (!Enum.TryParse<WorkflowStatus>(request.Status, ignoreCase: true, out WorkflowStatus parsed))
                return Result<WorkflowListResponse>.Failure(new Error(
                    "invalid_input",
                    "status must be one of " + string.Join(", ", Enum.GetNames<WorkflowStatus>())));
            statusFilter = parsed;
        }

        WorkflowQuery query = new(
            TenantId:      tenant,
            DefinitionKey: request.DefinitionKey,
            Status:        statusFilter,
            Node:          request.Node,
            Limit:         request.Limit,
            Offset:        request.Offset);

        // The count and the page come from two separate store calls over the same query, so
        // Total can disagree with Cases if cases change between them.
        int total = await _cases.CountAsync(query, ct).ConfigureAwait(false);

        IReadOnlyList<WorkflowSummary> rows = await _cases.ListAsync(query, ct).ConfigureAwait(false);

        // Resolve token-node lists per row via GetAsync.
        List<WorkflowListItem> items = new(rows.Count);
        foreach (WorkflowSummary s in rows)
        {
            // One extra store read per row; a case missing by now yields an empty Nodes
            // list rather than failing the whole page.
            WorkflowDetail? detail = await _cases.GetAsync(s.WorkflowId, ct).ConfigureAwait(false);
            items.Add(new WorkflowListItem(
                WorkflowId:       s.WorkflowId,
                DefinitionKey:    s.DefinitionKey,
                DefinitionVersion: s.DefinitionVersion,
                Status:           s.Status.ToString(),
                TokenCount:       s.TokenCount,
                SuspendedCount:   s.SuspendedCount,
                Nodes:            [.. (detail?.Tokens ?? Array.Empty<WorkflowTokenView>()).Select(t => t.Node).Distinct(StringComparer.Ordinal)],
                StartedAt:        s.StartedAt,
                LastEventAt:      s.LastEventAt,
                FailureReason:    s.FailureReason));
        }

        // Offset is echoed from the request so callers can compute the next page.
        return Result<WorkflowListResponse>.Success(new WorkflowListResponse(
            Total:         total,
            Offset:        request.Offset,
            Cases:         items));
    }
}
