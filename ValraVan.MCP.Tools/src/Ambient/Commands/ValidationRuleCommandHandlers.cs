/*
 * Exposes five tenant-scoped command handlers for validation rules: publish a draft, list active
 * rules, dry-run, promote and retire. Each first runs the shared guard, which resolves the
 * caller's tenant from the current HTTP request before any call reaches the authoring service or
 * rule store. The guard's out tenant id is the only tenant value passed on, and on any guard
 * failure the handler returns at once. Request fields are then checked, drafts are parsed with the
 * camel-case JSON options, and service results are turned into response records whose findings
 * become "code: detail" strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Identity.Abstractions;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.SharedKernel;
using ValraVan.Validation.Application;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Shared request-time guards for the validation-rule commands. Rules are
/// tenant-scoped admin configuration, so every handler requires an
/// authenticated tenant; promote/retire additionally need the admin role.
/// Returns the failure, or null when tenant/role are valid.
/// </summary>
internal static class ValidationRuleCommandGuards
{
    /// <summary>
    /// The checks run in a fixed order (authentication, tenant claim, then optional role), and the
    /// first one that fails decides the error code the caller sees.
    /// </summary>
    public static Error? Guard(IHttpContextAccessor http, IIdentityProvider identity, out string tenantId, bool adminOnly = false)
    {
        // The out parameter must be assigned on every path, so it starts empty and only takes the
        // real tenant once every check has passed; callers must ignore it when an error is
        // returned.
        tenantId = string.Empty;
        var user = http.HttpContext?.User;
        // A missing HttpContext, a null Identity and an unauthenticated identity all give
        // auth_required, since "!= true" treats a null IsAuthenticated as false.
        if (user is null || user.Identity?.IsAuthenticated != true)
            return new Error("auth_required", "Authentication required");
        // The tenant lookup only runs for an authenticated principal, and both a null and an empty
        // tenant id are refused.
        var t = identity.GetTenantId(user);
        if (string.IsNullOrEmpty(t))
            return new Error("no_tenant", "Authenticated user has no tenant claim");
        // Either role name satisfies the check, and roles are only inspected when adminOnly is
        // set.
        if (adminOnly && !user.IsInRole("admin") && !user.IsInRole("ValraVan-admin"))
            return new Error("forbidden", "Rule promotion/retire requires the admin role");
        tenantId = t;
        return null;
    }
}

/// <summary>
/// Author a draft validation rule for the calling tenant. The draft is
/// parsed and handed to the authoring service for publishing.
/// </summary>
public sealed class ValidationRulePublishCommandTool : IValidationRulePublishCommandHandler
{
    // A safety cap on the size of the draft rule JSON, checked before the
    // draft is parsed so an oversized payload is refused without parse work.
    private const int MaxRuleJsonLength = 65_536;

    /// <summary>
    /// The authoring service performs the parse and publish work, while the identity provider and
    /// HTTP accessor are used only by the guard.
    /// </summary>
    private readonly ValidationRuleAuthoringService _authoring;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public ValidationRulePublishCommandTool(ValidationRuleAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        _authoring = authoring;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// Work runs in order: guard, size and blank check, parse, then publish, so a request that
    /// fails an earlier step never reaches the authoring service.
    /// </summary>
    public async Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRulePublishRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = ValidationRuleCommandGuards.Guard(_http, _identity, out var tenantId);
        if (guard is not null) return Result<ValidationRulePublishResponse>.Failure(guard);

        // Length counts characters, so a draft of exactly 65,536 characters passes and one of
        // 65,537 is refused, as is a draft that is only whitespace.
        if (string.IsNullOrWhiteSpace(request.RuleJson) || request.RuleJson.Length > MaxRuleJsonLength)
            return Result<ValidationRulePublishResponse>.Failure(
                new Error("invalid_input", "RuleJson is required and must be under 64 KB"));

        // ParseDraft gives back either a rule or an error message; the null-forgiving err! relies
        // on the message being set whenever the rule is null.
        var (rule, err) = ValidationRuleAuthoringService.ParseDraft(request.RuleJson, SafeJson.CamelCase);
        if (rule is null)
            return Result<ValidationRulePublishResponse>.Failure(new Error("invalid_input", err!));

        // The handler reports Success whatever the write outcome, so callers must read Published
        // and the findings to learn whether the draft was accepted.
        var write = await _authoring.PublishAsync(tenantId, rule, ct).ConfigureAwait(false);
        return Result<ValidationRulePublishResponse>.Success(new ValidationRulePublishResponse(
            write.Published, write.Version,
            write.Findings.Select(f => f.Code + ": " + f.Detail).ToList()));
    }
}

/// <summary>
/// List a plugin's active validation rules for the calling tenant.
/// </summary>
public sealed class ValidationRuleListCommandTool : IValidationRuleListCommandHandler
{
    private readonly IValidationRuleStore _store;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public ValidationRuleListCommandTool(IValidationRuleStore store, IIdentityProvider identity, IHttpContextAccessor http)
    {
        _store = store;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// The response lists only the rules the store reports as active for this tenant and plugin
    /// key.
    /// </summary>
    public async Task<Result<ValidationRuleListResponse>> HandleAsync(ValidationRuleListRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = ValidationRuleCommandGuards.Guard(_http, _identity, out var tenantId);
        if (guard is not null) return Result<ValidationRuleListResponse>.Failure(guard);

        // The plugin key is checked after the guard, so an unauthenticated caller gets
        // auth_required even when the key is missing.
        if (string.IsNullOrWhiteSpace(request.PluginKey))
            return Result<ValidationRuleListResponse>.Failure(new Error("invalid_input", "PluginKey is required"));

        var active = await _store.GetActiveAsync(tenantId, request.PluginKey, ct).ConfigureAwait(false);
        // The target is shown as "Kind:Code", for example kind Field with code amount becomes
        // "Field:amount". Rule kind and severity are shown by their ToString names.
        var items = active.Select(v => new ValidationRuleListItem(v.Rule.Code, v.Version, $"{v.Rule.Target.Kind}:{v.Rule.Target.Code}", v.Rule.Kind.ToString(), v.Rule.Severity.ToString(), v.Rule.Condition)).ToList();
        return Result<ValidationRuleListResponse>.Success(new ValidationRuleListResponse(items));
    }
}

/// <summary>
/// Dry-run a rule: a supplied draft JSON is parsed first, then the draft, or
/// an existing RuleCode, is swept over the tenant's entities and the
/// applicable/violated coverage is reported. When the authoring service
/// rejects the rule, its lint findings are returned as the failure.
/// </summary>
public sealed class ValidationRuleDryRunCommandTool : IValidationRuleDryRunCommandHandler
{
    private readonly ValidationRuleAuthoringService _authoring;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public ValidationRuleDryRunCommandTool(ValidationRuleAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        _authoring = authoring;
        _identity = identity;
        _http = http;
    }

    public async Task<Result<ValidationRuleDryRunResponse>> HandleAsync(ValidationRuleDryRunRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = ValidationRuleCommandGuards.Guard(_http, _identity, out var tenantId);
        if (guard is not null) return Result<ValidationRuleDryRunResponse>.Failure(guard);

        // A blank RuleJson leaves the draft null, so only RuleCode is passed on. This handler does
        // not require either value; DryRunAsync receives both as given.
        ValidationRule? draft = null;
        if (!string.IsNullOrWhiteSpace(request.RuleJson))
        {
            var (parsed, parseErr) = ValidationRuleAuthoringService.ParseDraft(request.RuleJson, SafeJson.CamelCase);
            if (parsed is null) return Result<ValidationRuleDryRunResponse>.Failure(new Error("invalid_input", parseErr!));
            draft = parsed;
        }
        // Clamp the sweep size server-side so an unbounded or negative limit
        // never reaches the entity sweep.
        var limit = Math.Clamp(request.Limit, 1, 5000);

        // The limit has been clamped to 1..5000, so a limit of 0 or -3 becomes 1 and a limit of
        // 10,000 becomes 5,000 before the sweep runs.
        var (result, lintFindings) = await _authoring.DryRunAsync(tenantId, request.RuleCode, draft, limit, ct).ConfigureAwait(false);
        // A null result means the service rejected the rule. Its lint findings are joined with ";
        // " into one invalid_input message, for example "a: x; b: y".
        if (result is null)
            return Result<ValidationRuleDryRunResponse>.Failure(new Error("invalid_input", string.Join("; ", lintFindings.Select(f => f.Code + ": " + f.Detail))));

        // A sample with a null Detail is shown as "entityId: violated", and the final list is
        // always empty.
        return Result<ValidationRuleDryRunResponse>.Success(new ValidationRuleDryRunResponse(
            result.RuleCode, result.Swept, result.Applicable, result.Violated,
            result.Samples.Select(s => $"{s.EntityId}: {s.Detail ?? "violated"}").ToList(),
            Array.Empty<string>()));
    }
}

/// <summary>
/// Promote a rule code's draft to active. Requires the admin role.
/// </summary>
public sealed class ValidationRulePromoteCommandTool : IValidationRulePromoteCommandHandler
{
    private readonly ValidationRuleAuthoringService _authoring;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public ValidationRulePromoteCommandTool(ValidationRuleAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        _authoring = authoring;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// Promotion needs the admin role, so the guard runs with adminOnly and a non-admin gets
    /// forbidden before RuleCode is even checked.
    /// </summary>
    public async Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRuleCodeRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = ValidationRuleCommandGuards.Guard(_http, _identity, out var tenantId, adminOnly: true);
        if (guard is not null) return Result<ValidationRulePublishResponse>.Failure(guard);

        if (string.IsNullOrWhiteSpace(request.RuleCode))
            return Result<ValidationRulePublishResponse>.Failure(new Error("invalid_input", "RuleCode is required"));

        // As with publishing, the handler returns Success whatever the outcome, and Published,
        // Version and the findings carry the result.
        var write = await _authoring.PromoteAsync(tenantId, request.RuleCode, ct).ConfigureAwait(false);
        return Result<ValidationRulePublishResponse>.Success(new ValidationRulePublishResponse(
            write.Published, write.Version,
            write.Findings.Select(f => f.Code + ": " + f.Detail).ToList()));
    }
}

/// <summary>
/// Retire an active rule code. Requires the admin role.
/// </summary>
public sealed class ValidationRuleRetireCommandTool : IValidationRuleRetireCommandHandler
{
    private readonly ValidationRuleAuthoringService _authoring;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public ValidationRuleRetireCommandTool(ValidationRuleAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        _authoring = authoring;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// Retiring uses the same admin guard and RuleCode check as promotion, and returns the publish
    /// response shape.
    /// </summary>
    public async Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRuleCodeRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = ValidationRuleCommandGuards.Guard(_http, _identity, out var tenantId, adminOnly: true);
        if (guard is not null) return Result<ValidationRulePublishResponse>.Failure(guard);

        if (string.IsNullOrWhiteSpace(request.RuleCode))
            return Result<ValidationRulePublishResponse>.Failure(new Error("invalid_input", "RuleCode is required"));

        // Findings are flattened the same way here, so callers can handle publish, promote and
        // retire responses with one code path.
        var write = await _authoring.RetireAsync(tenantId, request.RuleCode, ct).ConfigureAwait(false);
        return Result<ValidationRulePublishResponse>.Success(new ValidationRulePublishResponse(
            write.Published, write.Version,
            write.Findings.Select(f => f.Code + ": " + f.Detail).ToList()));
    }
}
