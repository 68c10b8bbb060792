using ValraVan.Workflow.Abstractions;
using ValraVan.Identity.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool for <c>workflow_get</c>. Authenticated, single-call fetch of one workflow's
/// current state (status, store-derived tokens, departments that have participated).
/// Same visibility scope as <c>workflow_list</c> — only the authenticated tenant's workflows.
///
/// <para>Token discovery here is "what is the operator looking at right now"; the
/// policy engine is the canonical answer for "who is acting next, where" via
/// <c>ResolveParticipantsAsync</c>, which this tool intentionally does NOT call — the
/// engine takes the live algebra/ facts (assignment, balance, exhaustion) as
/// inputs, and surfacing them over MCP would re-implement the engine surface;
/// instead read-model participants are derived from the participant log.</para>
/// </summary>
public sealed class WorkflowGetCommandTool : IWorkflowGetCommandHandler
{
    private readonly IWorkflowReadStore _cases;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public WorkflowGetCommandTool(
        IWorkflowReadStore cases,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        _cases = cases;
        _identity = identity;
        _http = http;
    }

    /// <inheritdoc />
    public async Task<Result<WorkflowGetResponse>> HandleAsync(
        WorkflowGetRequest request, CancellationToken ct = default)
    {
        // A null request is a caller bug and throws. Every other input or auth problem is returned
        // as a Failure result instead.
        ArgumentNullException.ThrowIfNull(request);

        var user = _http.HttpContext?.User;
        // Comparing with "!= true" treats a missing HttpContext, a missing identity and an
        // unauthenticated one the same way.
        if (user?.Identity?.IsAuthenticated != true)
        {
            return Result<WorkflowGetResponse>.Failure(new Error(
                "auth_required", "Authentication required"));
        }
        var tenantId = _identity.GetTenantId(user);
        // An empty tenant must be refused here, because the tenant comparison below is the only
        // thing that scopes the lookup.
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<WorkflowGetResponse>.Failure(new Error(
                "no_tenant",
                "Authenticated user has no tenant claim"));
        }

        // Whitespace-only ids are rejected before any store call is made.
        if (string.IsNullOrWhiteSpace(request.WorkflowId))
        {
            return Result<WorkflowGetResponse>.Failure(new Error(
                "invalid_input", "caseId is required"));
        }

        var detail = await _cases.GetAsync(request.WorkflowId, ct).ConfigureAwait(false);
        // A case owned by another tenant gets the same not_found as a missing case, so its
        // existence is not revealed. The tenant match is exact and case-sensitive.
        if (detail is null
            || !string.Equals(detail.Summary.TenantId, tenantId, StringComparison.Ordinal))
        {
            return Result<WorkflowGetResponse>.Failure(new Error(
                "not_found", $"No case '{request.WorkflowId}'"));
        }

        var summary = detail.Summary;
        var workflowId = summary.WorkflowId;
        var definitionKey = summary.DefinitionKey;
        var definitionVersion = summary.DefinitionVersion;
        var status = summary.Status.ToString();
        var startedAt = summary.StartedAt;
        var lastEventAt = summary.LastEventAt;
        var failureReason = summary.FailureReason;
        var tokens = new List<WorkflowTokenItem>();
        // Store tokens are mapped into response items one to one, keeping the store's order.
        tokens.AddRange(detail.Tokens.Select(t => new WorkflowTokenItem(
            TokenId: t.TokenId,
            Node: t.Node,
            Scope: t.Scope,
            Suspended: t.Suspended,
            SuspendedRequestId: t.SuspendedRequestId)));

        // Participants are passed through exactly as the read store returned them.
        var response = new WorkflowGetResponse(
            WorkflowId: workflowId,
            DefinitionKey: definitionKey,
            DefinitionVersion: definitionVersion,
            Status: status,
            StartedAt: startedAt,
            LastEventAt: lastEventAt,
            FailureReason: failureReason,
            Tokens: tokens.AsReadOnly(),
            Participants: detail.Participants);

        return Result<WorkflowGetResponse>.Success(response);
    }
}
