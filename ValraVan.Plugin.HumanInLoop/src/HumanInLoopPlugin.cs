/*
 * Gates an action behind a human decision. The execute entry point dispatches one of two actions:
 * one raises an approval request through the coordinator and may block until someone decides, and
 * the other polls a stored request by id. Raising reads the approvers, the self-approval flag and
 * the prompt, action, validity and wait parameters, requires a user and tenant in the context, and
 * turns coordinator failures into named failure results. Checking loads the stored record, refuses
 * other users or tenants, marks overdue pending requests as expired through both the store and the
 * signal, and signs a consent token only for approved requests. Both actions report status as the
 * lowercase enum name.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel.Approvals;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.HumanInLoop;

public sealed class HumanInLoopPlugin : PluginBase
{
    private readonly ILogger<HumanInLoopPlugin> _logger;
    private readonly IApprovalRequestStore _store;
    private readonly IApprovalSignal _signal;
    private readonly IApprovalCoordinator _coordinator;
    private readonly IConsentTokenService _tokenSvc;
    private readonly HumanInLoopOptions _options;
    /// <summary>
    /// JSON property name that ReadSelfApproval looks up. Its presence alone, even with the value
    /// false, triggers the authored-process check.
    /// </summary>
    internal const string SelfApprovalParameter = "selfApproval";
    /// <summary>
    /// Lower bound for validity. It also lifts the upper bound, so a configured maximum below 60
    /// still yields a validity of exactly 60 seconds.
    /// </summary>
    private const int MinValiditySeconds = 60;

    /// <summary>
    /// Splits an action id at its first colon into its two parts. A value
    /// without a usable separator is returned whole as the second part.
    /// </summary>
    private static (string Channel, string Target) ParseAction(string? action)
    {
        if (string.IsNullOrEmpty(action)) return (string.Empty, string.Empty);
        var sep = action.IndexOf(':');
        // Examples: "a:b" gives ("a", "b"). "a:b:c" gives ("a", "b:c") because only the first
        // colon splits. ":b" (colon at index 0) and "a:" (trailing colon) both give ("", the whole
        // value).
        if (sep <= 0 || sep == action.Length - 1) return (string.Empty, action);
        return (action[..sep], action[(sep + 1)..]);
    }

    public HumanInLoopPlugin(IOptions<HumanInLoopOptions> options, ILogger<HumanInLoopPlugin> logger,
        IApprovalRequestStore store, IApprovalSignal signal, IApprovalCoordinator coordinator, IConsentTokenService tokenSvc)
        : base("human-in-loop", "Human-in-the-loop approval gating via channel notifiers + tap-to-act", "0.2.0")
    {
        _options = options.Value;
        _logger = logger;
        _store = store;
        _signal = signal;
        _coordinator = coordinator;
        _tokenSvc = tokenSvc;
    }

    public override Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    protected override async Task<PluginResult> OnExecuteAsync(PluginRequest request, CancellationToken ct)
    {
        // OperationString takes precedence over the base-class action lookup. A null or
        // unrecognised action throws UNKNOWN_ACTION instead of returning a failure result.
        var action = request.OperationString ?? GetAction(request);
        return action switch
        {
            "human:request_approval" => await RequestApprovalAsync(request, ct),
            "human:check_approval"   => await CheckApprovalAsync(request, ct),
            _ => throw new PluginException($"Unknown action '{action}'. Valid: human:request_approval, human:check_approval", "UNKNOWN_ACTION")
        };
    }

    private async Task<PluginResult> RequestApprovalAsync(PluginRequest request, CancellationToken ct)
    {
        // Approvers are read first because their count selects the targeted validity defaults.
        // Both readers throw for callers outside an authored process before the prompt is even
        // validated.
        var approvers = ReadApprovers(request);
        var selfApproval = ReadSelfApproval(request);
        var (prompt, actionId, validity, wait) = ReadRequestParams(request, targetAddressed: approvers.Count > 0);

        var userId = request.Context?.UserId;
        var tenantId = request.Context?.TenantId;
        // This check runs after parameter parsing, so a malformed parameter is reported before a
        // missing user or tenant.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId))
            throw new PluginException("human:request_approval requires an authenticated user context", "INVALID_PARAMETERS");

        var raised = await _coordinator.RaiseAsync(new ApprovalRaiseSpec(
            userId, tenantId, prompt, actionId, validity, approvers, selfApproval), ct);

        if (raised.Result == ApprovalRaiseResult.AllChannelsFailed)
            return Fail("Could not deliver approval prompt — no notifier reached the user. Bind a Telegram chat or check your portal inbox.", "DELIVERY_FAILED");

        if (raised.Result == ApprovalRaiseResult.Throttled)
            return Fail("Too many approval requests for this user/action — wait before retrying.", "OTP_THROTTLED");

        if (raised.Result == ApprovalRaiseResult.NoEligibleApprover)
        {
            return Fail(
                $"No one in this tenant matches the approvers this step names ({string.Join(", ", approvers)}). " +
                "Raising it would park the case on a decision nobody can make. Fix the process definition, or grant the role to someone.",
                "NO_ELIGIBLE_APPROVER");
        }

        // Any result other than the three handled above is treated as success, and the code relies
        // on it carrying a RequestId.
        var requestId = raised.RequestId!;
        _logger.LogInformation("approval requestId={RequestId} userId={UserId} delivered via {Channels} validity={Validity} action={Action}",
            requestId, userId, string.Join(",", raised.DeliveredVia), validity, actionId);

        // Wait is clamped to zero or more, so zero means no blocking: the request stays pending
        // and the caller polls with human:check_approval.
        if (wait <= TimeSpan.Zero)
            return Ok(new ApprovalResponse(requestId, ApprovalStatus.Pending.ToString().ToLowerInvariant(), null,
                $"Approval requested via {string.Join(", ", raised.DeliveredVia)}; poll with human:check_approval."));

        var (action, actionInstallationId) = ParseAction(actionId);
        // The split action and the request id are passed in the same order the check path uses
        // when it signs a consent token.
        var outcome = await _coordinator.AwaitDecisionAsync(requestId, wait, userId, action, actionInstallationId, requestId, ct);
        // A timeout is still an Ok result with pending status, because the request itself stays
        // open until its validity ends.
        if (outcome.TimedOut)
            return Ok(new ApprovalResponse(requestId, ApprovalStatus.Pending.ToString().ToLowerInvariant(), null,
                $"Wait window of {(int)wait.TotalSeconds}s elapsed. Poll with human:check_approval."));

        return Ok(new ApprovalResponse(requestId, outcome.Status.ToString().ToLowerInvariant(), outcome.ConsentToken, null));
    }

    private async Task<PluginResult> CheckApprovalAsync(PluginRequest request, CancellationToken ct)
    {
        // A missing or non-object parameter document throws instead of returning a failure result.
        if (request.Parameters is not { RootElement.ValueKind: JsonValueKind.Object } p)
            throw new PluginException("Parameters must be a JSON object with 'requestId'", "INVALID_PARAMETERS");

        var requestId = ReadString(request.Parameters.RootElement, "requestId")
            ?? throw new PluginException("'requestId' parameter is required", "INVALID_PARAMETERS");

        var record = await _store.GetAsync(requestId, ct);
        // Both an unknown id and a record the store no longer returns produce NOT_FOUND.
        if (record is null)
            return Fail($"Approval request '{requestId}' not found or expired", "NOT_FOUND");

        // User and tenant must both match the caller. The message does not say which one differs.
        if (record.UserId != request.Context?.UserId || record.TenantId != request.Context?.TenantId)
            return Fail("Approval request belongs to a different user", "FORBIDDEN");

        // Lazy expiry: if past deadline but still pending, mark expired.
        if (record.Status == ApprovalStatus.Pending && record.ExpiresAt < DateTime.UtcNow)
        {
            // The store is updated before the signal is published, and the local copy is rebuilt
            // with `with` so the response shows expiry without a reload. Expiry only happens here,
            // so an overdue request that is never polled stays pending in the store.
            await _store.UpdateStatusAsync(requestId, ApprovalStatus.Expired, ct: ct);
            await _signal.PublishAsync(requestId, ApprovalStatus.Expired, ct);
            record = record with { Status = ApprovalStatus.Expired };
        }

        var (action, actionInstallationId) = ParseAction(record.Action);
        // A new token is signed on every check of an approved request. Any other status gets a
        // null token.
        var consent = record.Status == ApprovalStatus.Approved
            ? _tokenSvc.CreateSignedToken("human-approval", record.UserId, action, actionInstallationId, record.RequestId)
            : null;

        return Ok(new ApprovalResponse(record.RequestId, record.Status.ToString().ToLowerInvariant(), consent, null));
    }

    /// <summary>
    /// Reads the raised request's <c>approvers</c> parameter into concrete
    /// targets. Only an authored process may set it; a value with an
    /// unresolved substitution token or without any usable target is refused
    /// rather than falling back to the requester.
    /// </summary>
    private static IReadOnlyList<ApproverTarget> ReadApprovers(PluginRequest request)
    {
        // A non-object parameter document yields no approvers here. ReadRequestParams then rejects
        // it.
        if (request.Parameters is not { RootElement.ValueKind: JsonValueKind.Object }) return Array.Empty<ApproverTarget>();
        var raw = ReadString(request.Parameters.RootElement, "approvers");
        // ReadString returns null for an absent or non-string property, so a number or array under
        // "approvers" is treated as no approvers at all.
        if (raw is null) return Array.Empty<ApproverTarget>();

        // Only an authored process may name approvers; a direct caller can
        // only request approval from itself.
        if (request.Context?.CallerChannel != CallerChannel.AuthoredProcess)
            throw new PluginException(
                "'approvers' may only be set by an authored process effect. A direct caller can only request approval from itself.",
                "APPROVERS_NOT_AUTHORED");

        // A substitution token still present means the approvers were never
        // determined, so refuse instead of reverting to the requester.
        if (raw.Contains("{{", StringComparison.Ordinal))
            throw new PluginException(
                "'approvers' still contains an unresolved substitution token, so the approvers it names were never determined. Name them literally in the definition.",
                "INVALID_PARAMETERS");

        var parsed = ApproverTargets.Parse(raw);
        if (!parsed.IsUsable)
            // With no usable target the approval would fall back to the
            // requester, so refuse and name every rejected value.
            throw new PluginException(
                "'approvers' names no usable approver. " +
                (parsed.Rejected.Count > 0 ? $"Rejected: {string.Join("; ", parsed.Rejected)}" : "The list is empty.") +
                " An approval with no usable target would fall back to the requester, so it is refused.",
                "INVALID_PARAMETERS");

        // Returned only when the parse reports a usable result.
        return parsed.Targets;
    }

    /// <summary>
    /// Whether the requester is eligible to approve their own request.
    /// Like approvers, it may only be set by an authored process.
    /// </summary>
    private static bool ReadSelfApproval(PluginRequest request)
    {
        if (request.Parameters is not { RootElement.ValueKind: JsonValueKind.Object }) return false;
        if (!request.Parameters.RootElement.TryGetProperty(SelfApprovalParameter, out var el)) return false;

        if (request.Context?.CallerChannel != CallerChannel.AuthoredProcess)
            throw new PluginException(
                "'selfApproval' may only be set by an authored process effect.",
                "APPROVERS_NOT_AUTHORED");

        // Accepts JSON booleans and any string that bool.TryParse accepts, such as "True" or
        // "false". Values like "yes" or 1 throw INVALID_PARAMETERS.
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(el.GetString(), out var b) => b,
            _ => throw new PluginException("'selfApproval' must be true or false.", "INVALID_PARAMETERS"),
        };
    }

    private (string Prompt, string Action, TimeSpan Validity, TimeSpan Wait) ReadRequestParams(
        PluginRequest request, bool targetAddressed)
    {
        if (request.Parameters is not { RootElement.ValueKind: JsonValueKind.Object } p)
            throw new PluginException("Parameters must be a JSON object", "INVALID_PARAMETERS");

        var el = request.Parameters.RootElement;
        var prompt = ReadString(el, "prompt") ?? throw new PluginException("'prompt' is required", "INVALID_PARAMETERS");
        var action = ReadString(el, "action") ?? throw new PluginException("'action' is required", "INVALID_PARAMETERS");

        // Resolved per call from the request's configuration, falling back to
        // the options. Targeted requests wait for someone else, so they use
        // their own, longer validity default and cap.
        var defaultValidity = GetConfig<int>(request, "Plugins:HumanInLoop:DefaultValiditySeconds", _options.DefaultValiditySeconds);
        var defaultWait = GetConfig<int>(request, "Plugins:HumanInLoop:DefaultWaitSeconds", _options.DefaultWaitSeconds);
        var maxWait = GetConfig<int>(request, "Plugins:HumanInLoop:MaxWaitSeconds", _options.MaxWaitSeconds);
        var maxValidity = targetAddressed
            ? GetConfig<int>(request, "Plugins:HumanInLoop:MaxTargetedValiditySeconds", _options.MaxTargetedValiditySeconds)
            : GetConfig<int>(request, "Plugins:HumanInLoop:MaxValiditySeconds", _options.MaxValiditySeconds);
        // For targeted requests this replaces the default validity chosen above. With the default
        // options it moves from 1800 seconds to 604800 seconds, and the cap from 1800 to 2592000.
        if (targetAddressed) defaultValidity = GetConfig(request, "Plugins:HumanInLoop:DefaultTargetedValiditySeconds", _options.DefaultTargetedValiditySeconds);

        var validitySeconds = ReadInt(el, "validitySeconds") ?? defaultValidity;
        var waitSeconds = ReadInt(el, "waitSeconds") ?? defaultWait;

        // Example with the untargeted defaults: a request for 7200 seconds becomes 1800, and a
        // request for 10 seconds becomes 60. The Math.Max keeps the lower bound no greater than
        // the upper, which Math.Clamp requires.
        var validity = TimeSpan.FromSeconds(Math.Clamp(validitySeconds, MinValiditySeconds, Math.Max(maxValidity, MinValiditySeconds)));
        // A negative waitSeconds becomes 0, meaning no wait. With the default cap of 300, a
        // request for 900 waits 300 seconds.
        var wait = TimeSpan.FromSeconds(Math.Clamp(waitSeconds, 0, Math.Max(maxWait, 0)));
        return (prompt, action, validity, wait);
    }

    private static string? ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? ReadInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        // Fractional numbers such as 1.5, or numbers outside the Int32 range, return null, so the
        // configured default is used.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        // Numeric strings such as "120" are accepted as well.
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return null;
    }
}

/// <summary>
/// Fallback values used by ReadRequestParams when the request's configuration does not set the
/// matching Plugins:HumanInLoop key.
/// </summary>
public sealed class HumanInLoopOptions
{
    /// <summary>
    /// 1800 seconds is thirty minutes. An untargeted request by default gets the maximum it may
    /// have.
    /// </summary>
    public int DefaultValiditySeconds { get; set; } = 1800;
    public int MaxValiditySeconds { get; set; } = 1800;
    /// <summary>
    /// The default blocks for sixty seconds before returning a pending result. MaxWaitSeconds caps
    /// any requested wait at five minutes.
    /// </summary>
    public int DefaultWaitSeconds { get; set; } = 60;
    public int MaxWaitSeconds { get; set; } = 300;

    // A targeted request waits for someone else, so it gets a longer validity
    // than a request the requester approves personally.
    public int DefaultTargetedValiditySeconds { get; set; } = 7 * 24 * 3600;
    /// <summary>
    /// The targeted cap is thirty days, against a targeted default of seven days.
    /// </summary>
    public int MaxTargetedValiditySeconds { get; set; } = 30 * 24 * 3600;
}
