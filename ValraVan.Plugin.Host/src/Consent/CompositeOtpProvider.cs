using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Plugin.Abstractions.Consent;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// OTP provider that asks the user through the approval coordinator (inbox / channel approval)
/// when one is registered and the request names a user and tenant, waiting a short while for the
/// decision; otherwise, or when no channel can deliver the approval, it falls back to Keycloak
/// step-up. An approval still pending after the wait is reported as
/// <c>OTP_CHALLENGE:&lt;requestId&gt;</c>.
/// Settings: <c>Plugins:Consent:ApprovalValiditySeconds</c> (300), <c>Plugins:Consent:ApprovalWaitSeconds</c> (30).
/// </summary>
public sealed class CompositeOtpProvider : IOtpProvider
{
    private readonly KeycloakOtpProvider _keycloak;
    private readonly IApprovalCoordinator? _approvals;
    private readonly ILogger<CompositeOtpProvider> _logger;
    private readonly TimeSpan _validity;
    private readonly TimeSpan _wait;

    public CompositeOtpProvider(
        KeycloakOtpProvider keycloak,
        IApprovalCoordinator? approvals,
        ILogger<CompositeOtpProvider> logger,
        IConfiguration? configuration = null)
    {
        _keycloak = keycloak ?? throw new ArgumentNullException(nameof(keycloak));
        _approvals = approvals;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Both settings are in seconds. The ?? covers a missing configuration, where the defaults
        // 300 and 30 apply.
        _validity = TimeSpan.FromSeconds(configuration?.GetValue("Plugins:Consent:ApprovalValiditySeconds", 300) ?? 300);
        _wait = TimeSpan.FromSeconds(configuration?.GetValue("Plugins:Consent:ApprovalWaitSeconds", 30) ?? 30);
    }

    /// <inheritdoc/>
    public async Task<OtpResult> ChallengeAsync(OtpRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without a coordinator, user or tenant, no approval can be addressed, so Keycloak step-up
        // is used directly.
        if (_approvals is null || string.IsNullOrEmpty(request.UserId) || string.IsNullOrEmpty(request.TenantId))
            return await _keycloak.ChallengeAsync(request, ct).ConfigureAwait(false);

        var raised = await _approvals.RaiseAsync(new ApprovalRaiseSpec(
            request.UserId, request.TenantId,
            request.Description ?? $"Plugin '{request.PluginName}' wants to execute {request.Capability}",
            $"{request.PluginName}.{request.Capability}",
            _validity), ct).ConfigureAwait(false);

        switch (raised.Result)
        {
            // Only a delivered approval is awaited.
            case ApprovalRaiseResult.Delivered:
                break;
            case ApprovalRaiseResult.NoChannel:
                _logger.LogInformation("No approval channel for {Plugin}.{Capability}; using Keycloak step-up",
                    request.PluginName, request.Capability);
                return await _keycloak.ChallengeAsync(request, ct).ConfigureAwait(false);
            case ApprovalRaiseResult.Throttled:
                return new OtpResult(false, null, "Approval requests are rate-limited; try again later.");
            // Any other raise result fails outright, without the Keycloak fallback that NoChannel
            // gets.
            default:
                return new OtpResult(false, null, $"Approval could not be raised: {raised.Result}.");
        }

        var outcome = await _approvals.AwaitDecisionAsync(
            raised.RequestId, _wait, request.UserId, request.PluginName, request.Capability,
            request.CorrelationId, ct).ConfigureAwait(false);

        // An approval without a consent token is not a success. It ends in the final "Approval
        // Approved." result.
        if (outcome.Status == ApprovalStatus.Approved && !string.IsNullOrEmpty(outcome.ConsentToken))
            return new OtpResult(true, outcome.ConsentToken, null);
        // A timeout or a still pending decision carries the id of the raised request rather than a
        // plain failure.
        if (outcome.TimedOut || outcome.Status == ApprovalStatus.Pending)
            return new OtpResult(false, null, "OTP_CHALLENGE:" + raised.RequestId);
        return new OtpResult(false, null, $"Approval {outcome.Status}.");
    }
}
