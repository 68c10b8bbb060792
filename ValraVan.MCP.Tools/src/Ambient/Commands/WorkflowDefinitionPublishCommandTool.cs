/*
 * Checks a JSON workflow definition and publishes it for the signed-in caller's tenant.
 * HandleAsync runs its checks in a fixed order: authentication, tenant, role, size,
 * deserialization, then an action lint. It returns the first failure as a Result error instead of
 * throwing, except for a null request. Only when every check passes does it call the authoring
 * service. It then merges the lint findings and the publish findings into one response.
 */
using System.Security.Claims;
using System.Text.Json;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Application.Definitions;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

// Publishes a whole process definition (the WorkflowDefinition JSON) for the caller's tenant.
// The caller must hold the "admin" role or the product's own admin role. Tenant isolation
// rides the caller's identity. Every failure path is a result, and the body is size-capped
// before parsing.
public sealed class WorkflowDefinitionPublishCommandTool : IWorkflowDefinitionPublishCommandHandler
{
    private WorkflowDefinitionAuthoringService _authoring;
    private IEffectActionResolver _actionResolver;
    private IIdentityProvider _identity;
    private IHttpContextAccessor _http;
    /// <summary>
    /// Optional; when absent, the linter receives null for installed plugin names.
    /// </summary>
    private IInstalledPlugins? _installedPlugins;
    /// <summary>
    /// 262144 is 256 × 1024, but the check compares string Length, so the cap counts UTF-16
    /// characters rather than encoded bytes.
    /// </summary>
    private const int MaxDefinitionJsonLength = 262144;

    public WorkflowDefinitionPublishCommandTool(
        WorkflowDefinitionAuthoringService authoring,
        IEffectActionResolver actionResolver,
        IIdentityProvider identity,
        IHttpContextAccessor http,
        IInstalledPlugins? installedPlugins = null)
    {
        _authoring = authoring;
        _actionResolver = actionResolver;
        _identity = identity;
        _http = http;
        _installedPlugins = installedPlugins;
    }

    public async Task<Result<WorkflowDefinitionPublishResponse>> HandleAsync(
        WorkflowDefinitionPublishRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Outside a request HttpContext is null, so user is null and the check below yields
        // auth_required.
        ClaimsPrincipal? user = _http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("auth_required", "Authentication required"));
        string tenant = _identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenant))
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("no_tenant", "Authenticated user has no tenant claim"));
        // The role check runs after the tenant lookup, so a user with no tenant gets no_tenant
        // even if they lack admin.
        if (!user.IsInRole("admin") && !user.IsInRole("ValraVan-admin"))
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("forbidden", "Process definition publish requires the admin role"));

        string? definitionJson = request.DefinitionJson;
        // Whitespace-only input is rejected, and a body of exactly 262144 characters still passes.
        if (string.IsNullOrWhiteSpace(definitionJson) || definitionJson!.Length > MaxDefinitionJsonLength)
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("invalid_input", "definitionJson is required and must be under 256 KB"));

        WorkflowDefinition? definition;
        try
        {
            // Any exception here, not only JsonException, becomes invalid_input carrying the
            // exception message.
            definition = JsonSerializer.Deserialize<WorkflowDefinition>(
                definitionJson!, WorkflowSerialization.Options);
        }
        catch (Exception ex)
        {
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("invalid_input", "definitionJson is not a valid WorkflowDefinition: " + ex.Message));
        }
        // The JSON literal null deserializes without error to a null definition, so it needs this
        // separate check.
        if (definition is null)
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("invalid_input", "definitionJson deserialized to null"));

        // Pre-publish action gate: reject a definition with unresolved or inconsistent
        // actions before persisting.
        IReadOnlyList<LintFinding> actionFindings = WorkflowDefinitionActionLinter.Validate(
            definition, _actionResolver, _installedPlugins?.Names);
        // Only Error-severity findings block publishing. Warnings pass through and are reported in
        // the response.
        if (actionFindings.Any(f => f.Severity == LintSeverity.Error))
            return Result<WorkflowDefinitionPublishResponse>.Failure(
                new Error("invalid_input",
                    "Definition references unresolved or inconsistent actions: " +
                    string.Join("; ", actionFindings.Where(f => f.Severity == LintSeverity.Error)
                        .Select(f => f.Code + ":" + f.Message))));

        // A null status vocabulary is sent as an empty array, so the service always receives a
        // non-null list.
        WorkflowPublishResult result = await _authoring.PublishAsync(
            tenant, definition, request.StatusVocabulary ?? Array.Empty<string>(), ct).ConfigureAwait(false);

        // Published comes from the service, so it can be false even on a Success result, with the
        // reasons in the findings.
        bool published = result.Published;
        int version = result.Version;
        var findingStrings = new List<string>();
        // Lint findings come before service findings, each formatted as Severity:Code:Message, for
        // example Warning:X:msg.
        findingStrings.AddRange(actionFindings.Select(f => $"{f.Severity}:{f.Code}:{f.Message}"));
        findingStrings.AddRange(result.Findings.Select(f => $"{f.Severity}:{f.Code}:{f.Message}"));
        return Result<WorkflowDefinitionPublishResponse>.Success(
            new WorkflowDefinitionPublishResponse(published, version, findingStrings.AsReadOnly()));
    }
}
