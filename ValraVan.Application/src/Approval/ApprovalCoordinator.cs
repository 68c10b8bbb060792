/*
 * Raises human approval requests and waits for their decisions. RaiseAsync first checks that named
 * approvers can be resolved, when a directory is registered, and then applies an optional per-user
 * throttle. It saves a pending request to the store and offers it to each notifier; if none
 * delivers, the stored request is marked Expired. AwaitDecisionAsync waits on the signal for a
 * request id, then re-reads the store so a decision saved without a signal is still seen, and
 * issues a signed consent token only for an Approved request. The two methods share state only
 * through the store and the signal, keyed by the request id that RaiseAsync returns.
 */
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Services;
using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Application.Approval;

/// <inheritdoc cref="IApprovalCoordinator"/>
public sealed class ApprovalCoordinator : IApprovalCoordinator
{
    private readonly IApprovalRequestStore _store;
    private readonly IApprovalSignal _signal;
    private readonly IEnumerable<IApprovalNotifier> _notifiers;
    private readonly IConsentTokenService _tokens;
    /// <summary>
    /// Optional; when null, raises are never throttled.
    /// </summary>
    private readonly IApprovalRaiseThrottle? _throttle;
    /// <summary>
    /// Optional; when null, the eligibility step in RaiseAsync is skipped and named approvers are
    /// taken as given.
    /// </summary>
    private readonly IApproverDirectory? _directory;
    private readonly ILogger<ApprovalCoordinator> _logger;

    public ApprovalCoordinator(
        IApprovalRequestStore store,
        IApprovalSignal signal,
        IEnumerable<IApprovalNotifier> notifiers,
        IConsentTokenService tokens,
        ILogger<ApprovalCoordinator> logger,
        IApprovalRaiseThrottle? throttle = null,
        IApproverDirectory? directory = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _signal = signal ?? throw new ArgumentNullException(nameof(signal));
        // A null notifier list is treated as empty, so any raise that passes eligibility and
        // throttling is saved and then ends as NoChannelAvailable.
        _notifiers = notifiers ?? Array.Empty<IApprovalNotifier>();
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _throttle = throttle;
        _directory = directory;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ApprovalRaiseOutcome> RaiseAsync(ApprovalRaiseSpec spec, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Null approvers become an empty list, meaning none are named: eligibility is not checked
        // and every notifier is tried, including ones that can only reach the requester.
        var targets = spec.Approvers ?? Array.Empty<ApproverTarget>();

        // 1. Eligibility — refuse before anything is raised or delivered when the named
        // approvers match nobody; raising would suspend the case on a decision no one can make.
        if (targets.Count > 0 && _directory is not null)
        {
            // Exclude the requester only when this effect refuses self-approval. If the matrix
            // deliberately allows it, the requester is a legitimate approver.
            var excluded = spec.AllowSelfApproval ? null : spec.UserId;
            // Only Nobody and Indeterminate change the flow; any other result falls through and
            // the raise proceeds.
            switch (await _directory.ResolveAsync(targets, spec.TenantId, excluded, ct).ConfigureAwait(false))
            {
                case ApproverEligibility.Nobody:
                    _logger.LogError(
                        "Approval raise for action={Action} names approvers [{Targets}] that match NOBODY in tenant {Tenant}{ExceptRequester} — refused. Raising it would suspend the case on a decision no one can make.",
                        spec.Action, string.Join(", ", targets), spec.TenantId,
                        excluded is null
                            ? string.Empty
                            : $" other than the requester {excluded} (the effect does not allow self-approval; either grant the role to someone else, or set selfApproval on the effect)");
                    // Nothing has been saved at this point, so the outcome carries an empty
                    // request id and no channels.
                    return new ApprovalRaiseOutcome(
                        ApprovalRaiseResult.UnasssignableApprovers, string.Empty, Array.Empty<string>());

                case ApproverEligibility.Indeterminate:
                    _logger.LogWarning(
                        "Approval raise for action={Action} names approvers [{Targets}] whose eligibility could NOT be determined in tenant {Tenant} (group membership is not enumerable here). Raising anyway; the decide-time gate is still authoritative.",
                        spec.Action, string.Join(", ", targets), spec.TenantId);
                    break;
            }
        }

        // 2. Throttle the action per user.
        if (_throttle is not null &&
            !await _throttle.TryAcquireAsync(spec.TenantId, spec.UserId, spec.Action, ct).ConfigureAwait(false))
        {
            // The throttle is only reached after eligibility passes, so a refused raise never
            // calls TryAcquireAsync.
            _logger.LogWarning(
                "Approval raise THROTTLED for {User} action={Action} (window exhausted)",
                spec.UserId, spec.Action);
            return new ApprovalRaiseOutcome(
                ApprovalRaiseResult.Throttled, string.Empty, Array.Empty<string>());
        }

        // 3. Raise
        var requestId = Guid.NewGuid().ToString("N");
        // One timestamp feeds both CreatedAt and ExpiresAt; with a Validity of 15 minutes,
        // ExpiresAt is exactly now plus 15 minutes.
        var now = DateTime.UtcNow;
        // ChallengeId reuses the request id, and ChatId starts null.
        var pending = new ApprovalRequest
        {
            RequestId = requestId,
            UserId = spec.UserId,
            TenantId = spec.TenantId,
            ChallengeId = requestId,
            Prompt = spec.Prompt,
            Action = spec.Action,
            CreatedAt = now,
            ExpiresAt = now.Add(spec.Validity),
            Targets = targets,
            AllowSelfApproval = spec.AllowSelfApproval,
            ChatId = null,
        };
        // The request is saved before any notifier runs, so it already exists in the store during
        // delivery; if no channel delivers, it is later marked Expired rather than removed.
        await _store.SaveAsync(pending, ct).ConfigureAwait(false);

        // Holds the channel keys of notifiers whose DeliverAsync returned true; a false return or
        // a throw counts as not delivered.
        var deliveredVia = new List<string>();
        foreach (var notifier in _notifiers)
        {
            // When approvers are named, a channel that can only reach the requester is skipped;
            // if no channel remains, the raise fails closed below.
            if (targets.Count > 0 && !notifier.CanAddressApprovers)
            {
                _logger.LogWarning(
                    "Approval {RequestId} is addressed to [{Targets}] and channel {Channel} can only reach the requester, so it is skipped. If no channel can reach an approver the raise fails closed.",
                    requestId, string.Join(", ", targets), notifier.ChannelKey);
                continue;
            }

            try
            {
                if (await notifier.DeliverAsync(pending, ct).ConfigureAwait(false))
                {
                    deliveredVia.Add(notifier.ChannelKey);
                }
            }
            catch (Exception ex)
            {
                // A throwing notifier is logged and skipped so the remaining channels still get
                // their turn.
                _logger.LogWarning(ex, "Approval notifier {Channel} threw for request {RequestId}", notifier.ChannelKey, requestId);
            }
        }

        if (deliveredVia.Count == 0)
        {
            // Fails closed: the stored request leaves Pending for Expired, and the outcome still
            // carries its id so the caller can refer to it.
            await _store.UpdateStatusAsync(requestId, ApprovalStatus.Expired, ct: ct).ConfigureAwait(false);
            return new ApprovalRaiseOutcome(ApprovalRaiseResult.NoChannelAvailable, requestId, deliveredVia);
        }

        _logger.LogInformation(
            "Approval {RequestId} raised for {User} via {Channels} action={Action}",
            requestId, spec.UserId, string.Join(",", deliveredVia), spec.Action);
        return new ApprovalRaiseOutcome(ApprovalRaiseResult.Raised, requestId, deliveredVia);
    }

    public async Task<ApprovalAwaitOutcome> AwaitDecisionAsync(
        string requestId,
        TimeSpan wait,
        string consentUserId,
        string tokenPlugin,
        string tokenOp,
        string correlationId,
        CancellationToken ct = default)
    {
        // A null result means the wait ended without a signal; beyond that null check the value is
        // not used.
        var signalled = await _signal.WaitAsync(requestId, wait, ct).ConfigureAwait(false);

        // Re-read: a decision may have been stored without this worker receiving the signal.
        var request = await _store.GetAsync(requestId, ct).ConfigureAwait(false);
        // Null when the store holds no request under this id.
        var status = request?.Status;

        if (status == ApprovalStatus.Approved)
        {
            if (signalled is null)
            {
                _logger.LogInformation(
                    "Approval {RequestId} found Approved in store after signal timeout — lost-signal recovery", requestId);
            }

            // Consent credential bound to the plugin op the case resumes to.
            var token = _tokens.CreateSignedToken(
                "human-approval", consentUserId, tokenPlugin, tokenOp, correlationId);
            // Approved is honoured whether or not the signal arrived; the token is bound to the
            // consent user, plugin, op and correlation id passed in.
            return new ApprovalAwaitOutcome(ApprovalStatus.Approved, token, false);
        }

        // No signal and still pending: report the signal as unavailable rather than a timeout.
        if (signalled is null && (status is null || status == ApprovalStatus.Pending))
        {
            // For example, the wait times out and the store still says Pending, or has no such
            // request: the result is Pending with no token and SignalUnavailable set.
            return new ApprovalAwaitOutcome(status ?? ApprovalStatus.Pending, null, SignalUnavailable: true);
        }

        // Any other case, such as a signal followed by a non-Approved status, returns that status
        // without a token; a missing request after a signal is reported as Expired.
        return new ApprovalAwaitOutcome(status ?? ApprovalStatus.Expired, null, false);
    }
}
