using ValraVan.Application.Abstractions.Approval;
using ValraVan.SharedKernel.Approvals;
using ValraVan.Webhook.Contracts;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// <see cref="IApproverDirectory"/> resolved against the realm's member list,
/// because authoring ≠ routing here: whether the *creator* is even entitled
/// to an approval raised in that tenant is a security property of the write
/// and must not wait for a worker to notice it later. When it is unanswerable
/// (realm unreachable, no members listed, only group targets) the answer is
/// <see cref="ApproverEligibility.Undeterminable"/> and the caller accepts —
/// an identity-provider fault must not become a denial of every authored
/// approval, and the bounded misroute the deployment already treats as normal
/// is worth far more than refusing valid requests during an outage.
/// </summary>
public sealed class ApproverDirectory : IApproverDirectory
{
    /// <summary>
    /// The scan is bounded so a large realm cannot make a raise expensive, and
    /// the bound is part of the contract: a negative past the bound is
    /// reported <i>Undeterminable</i>, never <i>NoEligible</i>, because 687
    /// members cannot be told from an empty list when the page holds 500.
    /// </summary>
    public const int MemberScanLimit = 500;

    private readonly IKeycloakUserAdmin _members;
    private readonly ILogger<ApproverDirectory> _logger;

    public ApproverDirectory(IKeycloakUserAdmin members, ILogger<ApproverDirectory> logger)
    {
        _members = members ?? throw new ArgumentNullException(nameof(members));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ApproverEligibility> ResolveAsync(
        IReadOnlyList<ApproverTarget> targets,
        string tenantId,
        string? excludedUserId = null,
        CancellationToken ct = default)
    {
        // A null list is a caller bug, not an unanswerable question, so it throws instead of
        // returning Undeterminable.
        ArgumentNullException.ThrowIfNull(targets);

        // Nothing to check — the vocabulary already guarantees at least one
        // target, so this is defensive, and "no one to check it against" must
        // not become a refusal.
        if (targets.Count == 0) return ApproverEligibility.Undeterminable;

        IReadOnlyList<KeycloakMember> members;
        try
        {
            // At most MemberScanLimit members come back, which is what the cap check below relies
            // on.
            members = await _members.ListMembersAsync(MemberScanLimit, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates as cancellation — the caller gave up, a
            // write must not be accepted just because the check was abandoned.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not list realm members to check approver eligibility for tenant {Tenant}; treating it as undeterminable so a transient identity fault does not fail the raise.",
                tenantId);
            return ApproverEligibility.Undeterminable;
        }

        // An empty realm is not "nobody is eligible" — it is almost certainly
        // a misconfigured directory, and refusing every authored approval in
        // the tenant because of *our* fault would be the worse failure.
        if (members.Count == 0)
        {
            _logger.LogWarning(
                "Approver eligibility for tenant {Tenant} is undeterminable: the realm listed NO members at all. That is a directory or configuration problem, not an empty role — refusing every authored approval on it would be a guess.",
                tenantId);
            return ApproverEligibility.Undeterminable;
        }

        // Disabled accounts cannot sign in (RFC-APA-0010), so they are neither
        // an eligible approver nor evidence that a listed person exists.
        var candidates = members
            .Where(m => m.Enabled)
            .Where(m => excludedUserId is null
                || !string.Equals(m.Id, excludedUserId, StringComparison.Ordinal))
            .ToList();

        var sawGroup = false;
        // Any matching role or user wins at once, even when a group target appears later in the
        // list.
        foreach (var target in targets)
        {
            switch (target.Type)
            {
                case ApproverTargetType.Role:
                    // Realm roles only — the same restriction the resolver
                    // applies, so eligibility and resolution agree.
                    if (candidates.Any(m => m.RealmRoles.Contains(target.Value, StringComparer.Ordinal)))
                        return ApproverEligibility.Eligible;
                    break;

                case ApproverTargetType.UserId:
                    if (candidates.Any(m => string.Equals(m.Id, target.Value, StringComparison.Ordinal)))
                        return ApproverEligibility.Eligible;
                    break;

                default:
                    // Group membership is not enumerable from this port, and a
                    // refusal based only on role/user entries would be wrong.
                    sawGroup = true;
                    break;
            }
        }

        // A group target can still match someone the scan could not see — but
        // only if nobody else does, and then we must not refuse on the strength
        // of the role/user entries alone.
        if (sawGroup)
        {
            _logger.LogDebug(
                "Approver eligibility for tenant {Tenant} is undeterminable: the list contains a Group target and group membership is not enumerable here.",
                tenantId);
            return ApproverEligibility.Undeterminable;
        }

        // A scan that hit its cap is a positive that lost its negative: 687
        // members against a cap of 500 means "not in the first 500" is all we
        // actually know. Reporting that as "no authority" would refuse valid
        // authored approvals from the 187 members the scan never reached, so
        // it is undeterminable — rare (only above 500), never a wrong refusal.
        if (members.Count >= MemberScanLimit)
        {
            _logger.LogWarning(
                "Approver eligibility for tenant {Tenant} is undeterminable: the member scan hit its limit of {Limit}, so 'no match' may only mean 'not in the first {Limit}'.",
                tenantId, MemberScanLimit, MemberScanLimit);
            return ApproverEligibility.Undeterminable;
        }

        // Reached only for a non-empty, uncapped scan of role and user targets in which no
        // enabled, non-excluded member matched.
        return ApproverEligibility.NoEligibleApprover;
    }
}
