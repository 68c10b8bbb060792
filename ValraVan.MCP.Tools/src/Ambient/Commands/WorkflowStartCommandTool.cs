using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Identity.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool for <c>workflow_start</c>. Authenticated, idempotent start of a new
/// case run from a deterministic algebra DAG (see <see cref="IWorkflowStarter"/>
/// for the supersede-on-new-version rule).
///
/// <para>The destination tells the start where prior participation lives, but the
/// engine's exhaustion-over-history check (algebra/ +
/// algebra/) is the canonical authority:
/// a department that already has any signed <c>ParticipantEntry</c> at this
/// scope is fed through <c>ResolveParticipantsAsync</c> with
/// <c>PriorParticipation</c> hydrated, so a fully-assigned department is
/// excluded and the execution may terminate immediately.</para>
///
/// <para>The case's run key is the <c>subject</c> entry inside the request's
/// <c>Inputs</c>, scoped per tenant + definition key. The reason
/// (if any) is recorded in the start event's payload as well.</para>
/// </summary>
public sealed class WorkflowStartCommandTool : IWorkflowStartCommandHandler
{
    private readonly IWorkflowStarter _starter;
    private readonly IWorkflowDefinitionStore _definitions;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public WorkflowStartCommandTool(
        IWorkflowStarter starter,
        IWorkflowDefinitionStore definitions,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        _starter = starter;
        _definitions = definitions;
        _identity = identity;
        _http = http;
    }

    /// <inheritdoc />
    public async Task<Result<WorkflowStartResponse>> HandleAsync(
        WorkflowStartRequestDto request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = _http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
        {
            return Result<WorkflowStartResponse>.Failure(new Error(
                "auth_required", "Authentication required"));
        }
        var tenantId = _identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<WorkflowStartResponse>.Failure(new Error(
                "no_tenant",
                "Authenticated user has no tenant claim"));
        }

        if (string.IsNullOrWhiteSpace(request.DefinitionKey))
        {
            return Result<WorkflowStartResponse>.Failure(new Error(
                "invalid_input", "definitionKey is required"));
        }
        if (string.IsNullOrWhiteSpace(request.Subject))
        {
            return Result<WorkflowStartResponse>.Failure(new Error(
                "invalid_input",
                "subject is required — it is what makes the start idempotent; without it every retry would fork a new case"));
        }

        // Tenant-scoped per-subject run key (cross-tenant collisions are prevented by
        // including the tenant id). The lib walks to the latest published version and
        // does the supersede-on-new-version thing automatically — this tool only ever
        // names the runtime tenant and the DAG key.
        var runKey = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"case:{tenantId}:{request.DefinitionKey}:{request.Subject}");

        var inputs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["subject"] = request.Subject,
            ["startedBy"] = _identity.GetUserId(user) ?? "unknown",
        };
        if (!string.IsNullOrWhiteSpace(request.Reason))
        {
            inputs["reason"] = request.Reason!;
        }

        // The definition is looked up as list/get see it: the tenant's own, else the platform's.
        var visible = await _definitions.GetVisibleAsync(tenantId, request.DefinitionKey, ct).ConfigureAwait(false);

        try
        {
            var result = await _starter.StartCaseAsync(new WorkflowStartRequest(
                tenantId,
                request.DefinitionKey,
                null,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["subject"] = request.Subject },
                inputs,
                null,
                runKey,
                null,
                visible?.IsPlatform == true ? WorkflowScope.Platform : null), ct).ConfigureAwait(false);

            return Result<WorkflowStartResponse>.Success(new WorkflowStartResponse(
                result.WorkflowId, result.DefinitionVersion, result.AlreadyExisted));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Result<WorkflowStartResponse>.Failure(new Error(
                "invalid_input", ex.Message));
        }
    }
}
