using ValraVan.Application.Abstractions.Agents;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.Operations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Wraps plugin execution with consent evaluation and OTP challenge.
/// Evaluates consent rules, challenges for OTP if needed, then executes.
/// </summary>
public class ConsentMiddleware
{
    private readonly IConsentEngine _engine;
    private readonly IConsentRuleMerger _merger;
    private readonly IOtpProvider _otpProvider;
    private readonly IConsentStore _store;
    private readonly IPluginAuditLog _auditLog;

    /// <summary>
    /// Resolves the System-channel consent privilege (see <see cref="SystemChannelPrivilegeMode"/>).
    /// Defaults to <see cref="SystemChannelPrivilegeMode.Off"/> when no options are supplied.
    /// </summary>
    private readonly SystemChannelPrivilegeMode _systemPrivilege;

    // Optional tenant kill-switch. When absent the halt check is a no-op; a store fault
    // while reading it fails open.
    private readonly ITenantHaltSwitch? _haltSwitch;
    private readonly ILogger<ConsentMiddleware>? _logger;

    public ConsentMiddleware(
        IConsentEngine engine,
        IConsentRuleMerger merger,
        IOtpProvider otpProvider,
        IConsentStore store,
        IPluginAuditLog auditLog,
        IOptions<PluginConsentEnforcementOptions>? enforcement = null,
        ILogger<ConsentMiddleware>? logger = null,
        ITenantHaltSwitch? haltSwitch = null)
    {
        _engine = engine;
        _merger = merger;
        _otpProvider = otpProvider;
        _store = store;
        _auditLog = auditLog;
        // A missing options object leaves the privilege Off, so AskUser is never downgraded unless
        // Enforce is configured explicitly.
        _systemPrivilege = enforcement?.Value.SystemChannelPrivilege ?? SystemChannelPrivilegeMode.Off;
        _haltSwitch = haltSwitch;
        _logger = logger;
    }

    /// <summary>
    /// Tenant kill-switch gate. Returns a non-null denial reason (and appends an audit row)
    /// when the tenant is halted, else null (live). Any store fault fails open.
    /// Skipped entirely when no halt-switch is bound (<see cref="_haltSwitch"/> null)
    /// or no tenant is known.
    /// </summary>
    private async Task<string?> HaltDenialAsync(string? tenantId, string pluginName, CancellationToken ct)
    {
        if (_haltSwitch is null || string.IsNullOrEmpty(tenantId))
            return null;

        try
        {
            // A missing or empty tenant returned above, so only a known tenant is checked. Any
            // exception from the read, including cancellation, is logged and treated as live.
            if (!await _haltSwitch.IsHaltedAsync(tenantId, ct).ConfigureAwait(false))
                return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Tenant halt-switch read failed for {Tenant}; proceeding", tenantId);
            return null;
        }

        var reason = $"Tenant kill-switch active — all agent/plugin operations are halted (plugin {pluginName})";
        // The audit task is discarded, so the denial does not wait for the write to finish.
        _ = _auditLog.LogAsync(
            new PluginAuditEvent(pluginName, "consent_denied_killswitch", reason, TenantId: tenantId),
            ct);
        return reason;
    }

    /// <summary>
    /// Downgrades an evaluated <c>AskUser</c> to <c>Allowed</c> when — and only when — the
    /// effective privilege mode is <see cref="SystemChannelPrivilegeMode.Enforce"/>, the caller
    /// channel is <see cref="CallerChannel.System"/>, and the engine's verdict was <c>AskUser</c>.
    /// Every other outcome and every other channel flows through unchanged. With the knob
    /// <c>Off</c>/<c>Shadow</c> this is a strict passthrough (Shadow only logs).
    /// </summary>
    private ConsentDecision ApplySystemChannelPrivilege(
        ConsentDecision decision,
        CallerChannel channel,
        string plugin,
        string operation)
    {
        // Only an AskUser verdict from a System caller can be changed. OtpRequired, Deny and every
        // User-channel verdict always return untouched, whatever the mode.
        if (channel != CallerChannel.System
            || decision.Outcome != ConsentOutcome.AskUser
            || _systemPrivilege == SystemChannelPrivilegeMode.Off)
        {
            return decision;
        }

        if (_systemPrivilege == SystemChannelPrivilegeMode.Shadow)
        {
            _logger?.LogInformation(
                "CONSENT SYSTEM-PRIVILEGE SHADOW: {Plugin} {Operation} (System caller) WOULD bypass AskUser→Allowed in enforce mode — not applied (shadow).",
                plugin,
                operation);
            return decision;
        }

        _logger?.LogInformation(
            "CONSENT SYSTEM-PRIVILEGE: {Plugin} {Operation} AskUser→Allowed — privileged System (workflow) caller; locally-recoverable convenience gate bypassed (OtpRequired/Block would NOT be).",
            plugin,
            operation);
        // The rest of the decision is kept as evaluated; only the outcome and reason are replaced.
        return decision with { Outcome = ConsentOutcome.Allowed, Reason = "System-channel privilege — convenience gate bypassed (privileged workflow caller)" };
    }

    /// <summary>
    /// Execute a plugin with consent evaluation.
    /// Flow: Evaluate → OTP if needed → Execute
    /// </summary>
    public async Task<PluginResult> ExecuteWithConsentAsync(
        IPlugin plugin,
        PluginRequest request,
        PluginManifest manifest,
        CancellationToken ct)
    {
        // Step 1: Evaluate consent
        var effectiveRules = string.IsNullOrEmpty(request.Context?.UserId) || string.IsNullOrEmpty(request.Context?.TenantId)
            ? await _merger.GetEffectiveRulesAsync(manifest.EffectiveKey, ct).ConfigureAwait(false)
            : await _merger.GetEffectiveRulesAsync(manifest.EffectiveKey, request.Context.UserId, request.Context.TenantId, ct).ConfigureAwait(false);

        var operationCategory = ResolveOperationCategory(request, manifest);

        var consentContext = new ConsentContext
        {
            PluginName = manifest.EffectiveKey,
            Capability = operationCategory,
            Operation = request.Operation,
            OperationString = operationCategory,
            PluginTrustLevel = manifest.TrustLevel,
            EffectiveRules = effectiveRules,
            ConsentToken = ConsentTokenScope.Current,
            CorrelationId = request.CorrelationId,
            UserId = request.Context?.UserId ?? string.Empty
        };

        // Tenant kill-switch: a halted tenant gets no plugin execution. Returned as a
        // structured Fail; the audit row is appended by HaltDenialAsync.
        var tenantId = request.Context?.TenantId;
        // The halt check runs before the engine is consulted, so a halted tenant never reaches
        // evaluation or an OTP challenge. Its only audit row is the kill-switch row; no
        // consent_evaluated row is written.
        var haltReason = await HaltDenialAsync(tenantId, manifest.EffectiveKey, ct).ConfigureAwait(false);
        if (haltReason is not null)
        {
            return PluginResult.Fail(haltReason, "TENANT_HALTED",
                manifest.EffectiveKey, request.Operation, TimeSpan.Zero);
        }

        var rawDecision = _engine.Evaluate(consentContext);
        // Downgrade an AskUser to Allowed only for a System caller when the knob is Enforce.
        var decision = ApplySystemChannelPrivilege(
            rawDecision,
            request.Context?.CallerChannel ?? CallerChannel.User,
            manifest.EffectiveKey,
            operationCategory);

        // This audit write is not awaited either. Deny is tagged consent_denied, and every other
        // outcome, including AskUser and OtpRequired, is tagged consent_evaluated.
        _ = _auditLog.LogAsync(
            new PluginAuditEvent(manifest.EffectiveKey, decision.Outcome == ConsentOutcome.Deny ? "consent_denied" : "consent_evaluated",
                $"{request.Operation} [{operationCategory}]: {decision.Outcome} — {decision.Reason}",
                UserId: request.Context?.UserId, TenantId: request.Context?.TenantId),
            ct);

        // Fail-closed semantics: abort if consent is required, denied, or unknown
        switch (decision.Outcome)
        {
            case ConsentOutcome.Allowed:
            // AllowedWithObligations proceeds exactly like Allowed here; nothing in this method
            // acts on the obligations.
            case ConsentOutcome.AllowedWithObligations:
                break;

            case ConsentOutcome.AskUser:
            {
                var requiredResult = PluginResult.Fail(
                    $"Consent required for {operationCategory}: {decision.Reason}",
                    "CONSENT_REQUIRED",
                    manifest.EffectiveKey,
                    request.Operation,
                    TimeSpan.Zero);
                return requiredResult;
            }

            case ConsentOutcome.OtpRequired:
            {
                var result = await _otpProvider.ChallengeAsync(
                    new OtpRequest
                    {
                        PluginName = manifest.EffectiveKey,
                        Capability = operationCategory,
                        Operation = request.Operation,
                        CorrelationId = request.CorrelationId,
                        Description = $"Plugin '{manifest.EffectiveKey}' wants to execute {operationCategory}",
                        UserId = request.Context?.UserId,
                        TenantId = request.Context?.TenantId,
                        Channel = request.Context?.CallerChannel ?? CallerChannel.User
                    }, ct).ConfigureAwait(false);

                if (!result.Verified)
                {
                    // The prefix match is ordinal and case-sensitive. For example, an error of
                    // "OTP_CHALLENGE:abc" yields challenge id "abc" and a pending-challenge result
                    // rather than a failure.
                    if (result.Error?.StartsWith("OTP_CHALLENGE:", StringComparison.Ordinal) == true)
                    {
                        var challengeId = result.Error["OTP_CHALLENGE:".Length..];
                        return PluginResult.Fail(
                            $"OTP verification required. ChallengeId={challengeId}",
                            "CONSENT_OTP_CHALLENGE",
                            manifest.EffectiveKey,
                            request.Operation,
                            TimeSpan.Zero);
                    }

                    return PluginResult.Fail(
                        $"OTP challenge failed: {result.Error}",
                        "CONSENT_OTP_FAILED",
                        manifest.EffectiveKey,
                        request.Operation,
                        TimeSpan.Zero);
                }

                // This makes the freshly issued token ambient, so the request copy built below
                // carries it to the plugin.
                ConsentTokenScope.Current = result.ConsentToken;
                break;
            }

            case ConsentOutcome.Deny:
            {
                var deniedResult = PluginResult.Fail(
                    $"Consent denied for {operationCategory}: {decision.Reason}",
                    "CONSENT_DENIED",
                    manifest.EffectiveKey,
                    request.Operation,
                    TimeSpan.Zero);
                return deniedResult;
            }

            // Any outcome not listed fails closed rather than running the plugin.
            default:
            {
                var errorResult = PluginResult.Fail(
                    "Unknown consent outcome",
                    "CONSENT_ERROR",
                    manifest.EffectiveKey,
                    request.Operation,
                    TimeSpan.Zero);
                return errorResult;
            }
        }

        // Carry the ambient consent token into the request itself, so the plugin sees it
        // even where it does not read the ambient scope. The request is reused as-is when
        // no token is present.
        var scopedConsent = ConsentTokenScope.Current;
        // The ambient token is read here rather than taken from the OTP step, so a token that was
        // already in scope before this call is also copied onto the request. With no token in
        // scope, the original request object goes to the plugin unchanged.
        var pipeRequest = scopedConsent is null
            ? request
            : request with { ConsentToken = scopedConsent };

        // This captures the ambient value just before execution, including any token set by the
        // OTP step. The finally block puts it back, so whatever the plugin does to the scope does
        // not outlive the call.
        var previousConsentToken = ConsentTokenScope.Current;
        try
        {
            return await plugin.ExecuteAsync(pipeRequest, ct).ConfigureAwait(false);
        }
        finally
        {
            ConsentTokenScope.Current = previousConsentToken;
        }
    }

    /// <summary>
    /// Ensure consent is approved before executing plugin action.
    /// Called at the start of each plugin's typed <c>ExecuteAsync</c>. Resolves the
    /// operation's <see cref="PluginManifest.OperationCategories"/> entry by bare name or
    /// <c>suffix:</c> compound, evaluates the merged rules and throws
    /// <see cref="PluginConsentException"/> when execution must not proceed.
    /// </summary>
    public async Task EnsureConsentAsync(
        string pluginName,
        string operationName,
        PluginManifest manifest,
        CancellationToken ct,
        // Optional typed-path enrichment; the 4-arg call shape stays valid.
        // UserId and TenantId select the user/tenant-scoped rule merge.
        string? userId = null,
        string? correlationId = null,
        string? tenantId = null,
        CallerChannel channel = CallerChannel.User,
        // Shadow mode: when true an OtpRequired verdict is reported as a
        // challenge exception without actually issuing an OTP challenge.
        bool evaluateOnly = false)
    {
        // Resolve the requested typed-operation method name to its declared
        // category (bare name / suffix match); falls back to the method name.
        var operationCategory = ResolveOperationCategoryByName(operationName, manifest);

        // Evaluate consent using the merged rule set (plugin + tenant + user).
        // The resolved category is stamped as both Capability and OperationString.
        var effectiveRules = string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId)
            ? await _merger.GetEffectiveRulesAsync(manifest.EffectiveKey, ct).ConfigureAwait(false)
            : await _merger.GetEffectiveRulesAsync(manifest.EffectiveKey, userId, tenantId, ct).ConfigureAwait(false);

        // The typed path always evaluates as RunTask; the resolved category string is what tells
        // one operation from another. A caller-less correlation id gets a fresh Guid, and the OTP
        // request reuses the same id.
        var consentContext = new ConsentContext
        {
            PluginName = manifest.EffectiveKey,
            Capability = operationCategory,
            Operation = PluginOperation.RunTask,
            OperationString = operationCategory,
            PluginTrustLevel = manifest.TrustLevel,
            EffectiveRules = effectiveRules,
            ConsentToken = ConsentTokenScope.Current,
            CorrelationId = correlationId ?? Guid.NewGuid().ToString(),
            UserId = userId ?? string.Empty
        };

        // Tenant kill-switch: a halted tenant gets no typed execution. Throws the same
        // PluginConsentException shape used by every other consent denial below with a
        // "TENANT_HALTED" error code; the audit row is appended by HaltDenialAsync.
        var haltReason = await HaltDenialAsync(tenantId, manifest.EffectiveKey, ct).ConfigureAwait(false);
        // The halt check runs before evaluation, as on the generic path. A halted tenant throws
        // without any OTP challenge being issued.
        if (haltReason is not null)
        {
            throw new PluginConsentException(pluginName, operationName, "TENANT_HALTED", haltReason);
        }

        var rawDecision = _engine.Evaluate(consentContext);
        // Downgrade an AskUser to Allowed only for a System caller when the knob is Enforce.
        var decision = ApplySystemChannelPrivilege(rawDecision, channel, manifest.EffectiveKey, operationCategory);

        _ = _auditLog.LogAsync(
            new PluginAuditEvent(manifest.EffectiveKey, decision.Outcome == ConsentOutcome.Deny ? "consent_denied" : "consent_evaluated",
                $"typed:{operationName} [{operationCategory}]: {decision.Outcome} — {decision.Reason}"),
            ct);

        // Throws PluginConsentException to abort on AskUser / OtpRequired /
        // Deny, else falls through so the typed operation proceeds.
        switch (decision.Outcome)
        {
            case ConsentOutcome.Allowed:
            case ConsentOutcome.AllowedWithObligations:
                break;
            case ConsentOutcome.OtpRequired:
            {
                // Shadow mode: report the would-be challenge but do NOT issue it.
                if (evaluateOnly)
                {
                    // Shadow mode changes only this branch. AskUser and Deny still throw as usual,
                    // and Allowed still proceeds.
                    throw new PluginConsentException(
                        pluginName,
                        operationName,
                        "CONSENT_OTP_CHALLENGE",
                        $"OTP would be required for {operationCategory} (shadow: not challenged)");
                }

                // The channel is passed as given by the caller, so the OTP provider sees User
                // unless the caller says otherwise.
                var otpResult = await _otpProvider.ChallengeAsync(new OtpRequest
                {
                    PluginName = manifest.EffectiveKey,
                    Capability = operationCategory,
                    Operation = PluginOperation.RunTask,
                    CorrelationId = consentContext.CorrelationId,
                    Description = $"Plugin '{manifest.EffectiveKey}' wants to execute {operationCategory}",
                    UserId = userId,
                    TenantId = tenantId,
                    // Tag the OTP challenge with the caller channel (defaults to User).
                    Channel = channel
                }, ct).ConfigureAwait(false);

                if (!otpResult.Verified)
                {
                    // Both cases throw the same exception type. The error code alone tells a
                    // pending challenge, which the caller can answer, apart from a failed one.
                    var errorCode = otpResult.Error?.StartsWith("OTP_CHALLENGE:", StringComparison.Ordinal) == true
                        ? "CONSENT_OTP_CHALLENGE"
                        : "CONSENT_OTP_FAILED";
                    throw new PluginConsentException(
                        pluginName,
                        operationName,
                        errorCode,
                        $"OTP required for {operationCategory}: {otpResult.Error}");
                }

                ConsentTokenScope.Current = otpResult.ConsentToken;
                break;
            }
            case ConsentOutcome.AskUser:
                throw new PluginConsentException(
                    pluginName,
                    operationName,
                    "CONSENT_REQUIRED",
                    $"Consent required for {operationCategory}: {decision.Reason}");
            case ConsentOutcome.Deny:
                throw new PluginConsentException(
                    pluginName,
                    operationName,
                    "CONSENT_DENIED",
                    $"Consent denied for {operationCategory}: {decision.Reason}");
            default:
                // Any outcome not listed fails closed with a CONSENT_ERROR exception.
                throw new PluginConsentException(pluginName, operationName, "CONSENT_ERROR", "Unknown consent outcome");
        }
    }

    /// <summary>
    /// Resolves the category that the typed-operation method
    /// <paramref name="operationName"/> represents, against the manifest's
    /// <see cref="PluginManifest.OperationCategories"/>: a verbatim
    /// (case-insensitive) match wins, then a "{anything}:{method}" suffix
    /// match; otherwise the method name itself is returned.
    /// </summary>
    private static string ResolveOperationCategoryByName(string operationName, PluginManifest manifest)
    {
        var categories = manifest.OperationCategories;
        // With no declared categories, the method name itself becomes the category evaluated by
        // the engine.
        if (categories is null || categories.Count == 0)
            return operationName;

        // Method name == category, or "{anything}:" compound match.
        var byName = categories.FirstOrDefault(oc =>
            string.Equals(oc, operationName, StringComparison.OrdinalIgnoreCase));
        // A verbatim match wins over a suffix match, and the manifest's own casing is returned.
        // For example, with categories ["read", "files:read"], "Read" resolves to "read"; with
        // only ["files:read"] it resolves to "files:read".
        if (byName is not null)
            return byName;

        // The colon is required, so "read" matches "files:read" but not "fileread". When several
        // entries share the suffix, the first in manifest order wins.
        var bySuffix = categories.FirstOrDefault(oc =>
            oc.EndsWith(":" + operationName, StringComparison.OrdinalIgnoreCase));
        if (bySuffix is not null)
            return bySuffix;

        return operationName;
    }

    /// <summary>
    /// Mirror of <see cref="ResolveOperationCategoryByName"/> for the generic-dispatch
    /// path: action-string resolution against the manifest's
    /// <see cref="PluginManifest.OperationCategories"/>, accepting the verbatim
    /// or the compound "{prefix}:{action}" form. Without an action string the
    /// category is derived from the request's operation.
    /// </summary>
    private static string ResolveOperationCategory(PluginRequest request, PluginManifest manifest)
    {
        var action = request.OperationString;
        // A null action string means typed dispatch, and the category comes from the operation
        // enum. An empty string is not null and goes through manifest matching like any other
        // action.
        if (action is null)
        {
            // No action string (typed-operation dispatch) — derive from operation
            return OperationStringMapper.ToOperationString(request.Operation);
        }

        var categories = manifest.OperationCategories;
        if (categories is null || categories.Count == 0)
            return action;

        // The same precedence applies as in ResolveOperationCategoryByName: verbatim first, then
        // the "{prefix}:{action}" suffix, then the action unchanged.
        var byName = categories.FirstOrDefault(oc =>
            string.Equals(oc, action, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
            return byName;

        var bySuffix = categories.FirstOrDefault(oc =>
            oc.EndsWith(":" + action, StringComparison.OrdinalIgnoreCase));
        if (bySuffix is not null)
            return bySuffix;

        return action;
    }
}
