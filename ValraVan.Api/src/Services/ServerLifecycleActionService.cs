using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side implementation of <see cref="IUiLifecycleActionService"/>.
/// </summary>
/// <remarks>
/// <para>
/// Bridges the web tier to the lifecycle engine. The tenant + initiator
/// columns come from the resolved <see cref="IIdentityContext"/>.
/// </para>
/// <para>
/// <see cref="LaunchBatchAsync"/> resolves the scheme just like
/// <see cref="FireAsync"/>, validates that the transition is declared, then
/// delegates to the launch port. The operation scope reuses the resolved
/// tenant / user from <see cref="_identity"/>, via
/// <see cref="MakeOperationScope"/>.
/// </para>
/// </remarks>
public sealed class ServerLifecycleActionService : IUiLifecycleActionService
{
    private readonly ILifecycleEnginePort _engine;
    private readonly ILifecycleSchemeStore _schemes;
    private readonly ICollectiveOpLaunchPort _launch;
    private readonly ICollectiveOpApprovePort _approve;
    private readonly ICollectiveOpStatusPort _status;
    private readonly ICollectiveOpRepository _repo;
    private readonly IIdentityContext _identity;

    /// <summary>
    /// Designated DI ctor — wraps the concrete handlers in the
    /// <see cref="CollectiveOpLaunchPortAdapter"/> / <see cref="CollectiveOpApprovePortAdapter"/> /
    /// <see cref="CollectiveOpStatusPortAdapter"/> seam adapters. The
    /// seam-typed ctor below is the inner implementation.
    /// </summary>
    public ServerLifecycleActionService(
        ILifecycleEnginePort engine,
        ILifecycleSchemeStore schemes,
        CollectiveOpLaunchHandler launchHandler,
        CollectiveOpApproveHandler approveHandler,
        CollectiveOpStatusHandler statusHandler,
        ICollectiveOpRepository repo,
        IIdentityContext identity)
        : this(engine, schemes,
               new CollectiveOpLaunchPortAdapter(launchHandler),
               new CollectiveOpApprovePortAdapter(approveHandler),
               new CollectiveOpStatusPortAdapter(statusHandler),
               repo, identity)
    {
    }

    /// <summary>
    /// Test seam — takes the abstract
    /// <see cref="ICollectiveOpLaunchPort"/> /
    /// <see cref="ICollectiveOpApprovePort"/> /
    /// <see cref="ICollectiveOpStatusPort"/> shapes so unit tests can stub
    /// them without instantiating the full handler port set.
    /// </summary>
    public ServerLifecycleActionService(
        ILifecycleEnginePort engine,
        ILifecycleSchemeStore schemes,
        ICollectiveOpLaunchPort launch,
        ICollectiveOpApprovePort approve,
        ICollectiveOpStatusPort status,
        ICollectiveOpRepository repo,
        IIdentityContext identity)
    {
        _engine = engine;
        _schemes = schemes;
        _launch = launch;
        _approve = approve;
        _status = status;
        _repo = repo;
        _identity = identity;
    }

    /// <inheritdoc />
    public async Task<UiLifecycleFireResult> FireAsync(
        string schemeId,
        string entityId,
        string transition,
        string? entityType = null,
        int? schemeVersion = null,
        IReadOnlyDictionary<string, object?>? formInput = null,
        CancellationToken ct = default)
    {
        // An explicit version pins the scheme; without one the latest is used, so the same call
        // can resolve differently once a newer scheme is stored.
        var scheme = schemeVersion is { } v
            ? await _schemes.GetAsync(schemeId, v, ct).ConfigureAwait(false)
            : await _schemes.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
        // A missing scheme comes back as a failed result rather than an exception, unlike
        // LaunchBatchAsync, which throws for the same case.
        if (scheme is null)
        {
            return new UiLifecycleFireResult(
                Success: false, FromStateId: null, ToStateId: null,
                ErrorCode: "lifecycle_scheme_not_found",
                ErrorMessage: $"No lifecycle scheme '{schemeId}'{(schemeVersion is { } _v ? $" v{_v}" : "")}.",
                DriftedMemberIds: Array.Empty<string>());
        }

        // Identity resolution via the resolved IIdentityContext — fail-closed.
        var (tenantId, userId, email) = ResolveIdentity();

        // When no entity type is given it falls back to the scheme's adapter key, so both fields
        // can carry the same value.
        var entityRef = new EntityRef(
            scheme.AdapterKey,
            EntityType: entityType ?? scheme.AdapterKey,
            EntityId: entityId,
            TenantId: tenantId);
        var actor = new LifecycleActor(tenantId, userId, email);

        var fireResult = await _engine.FireAsync(
            scheme,
            entityRef,
            actor,
            transition,
            null,
            formInput,
            null,
            ct).ConfigureAwait(false);

        // Error fields are nulled on success so the UI never shows a stale code next to a
        // successful transition.
        return new UiLifecycleFireResult(
            Success: fireResult.Success,
            FromStateId: fireResult.FromStateId,
            ToStateId: fireResult.ToStateId,
            ErrorCode: fireResult.Success ? null : fireResult.ErrorCode,
            ErrorMessage: fireResult.Success ? null : fireResult.ErrorMessage,
            DriftedMemberIds: Array.Empty<string>());
    }

    /// <inheritdoc />
    public async Task<UiCollectiveOpLaunchResult> LaunchBatchAsync(
        string schemeId,
        string transition,
        string? electionPredicate = null,
        string? mode = null,
        string? policy = null,
        int? schemeVersion = null,
        CancellationToken ct = default)
    {
        var scheme = schemeVersion is { } v
            ? await _schemes.GetAsync(schemeId, v, ct).ConfigureAwait(false)
            : await _schemes.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
        // Here a missing scheme throws, while an undeclared transition below returns a result;
        // callers must handle both paths.
        if (scheme is null)
        {
            throw new InvalidOperationException(
                $"No lifecycle scheme '{schemeId}'{(schemeVersion is { } _v ? $" v{_v}" : "")}.");
        }
        // Transition names match ordinally, so "Approve" and "approve" are different transitions.
        if (!scheme.Transitions.Any(t => string.Equals(t.Name, transition, StringComparison.Ordinal)))
        {
            // An empty OpId with Total 0 marks the rejection; the error code travels inside
            // FirstStatus instead of a separate field.
            return new UiCollectiveOpLaunchResult(
                OpId: string.Empty,
                Total: 0,
                FirstStatus: $"lifecycle_illegal_transition: No transition '{transition}' in scheme '{scheme.SchemeId}'.");
        }

        // Parse before building the command so an unknown mode or policy throws ArgumentException
        // before anything is launched.
        var mcpMode = ParseMode(mode);
        var batchPolicy = ParsePolicy(policy);
        var actionRef = new LifecycleActionRef(
            SchemeId: scheme.SchemeId,
            TransitionName: transition,
            SchemeVersion: scheme.Version);
        // CompletionThreshold 1.0 sets the goal at every elected member; no deadline or target
        // predicate is attached.
        var goal = new Goal(
            TargetPredicate: null,
            CompletionThreshold: 1.0,
            Deadline: null,
            Owner: null);
        var cmd = new LaunchCmd(
            Action: actionRef,
            Goal: goal,
            ElectionPredicate: electionPredicate,
            Mode: mcpMode,
            Policy: batchPolicy);
        // Identity is resolved only after the scheme and transition checks, so a missing tenant is
        // reported only for otherwise valid requests.
        var scope = MakeOperationScope();

        var result = await _launch.LaunchAsync(cmd, scope, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"Collective-op launch failed: {result.Error}");
        }
        var summary = result.Value!;
        return new UiCollectiveOpLaunchResult(
            OpId: summary.OperationId,
            Total: summary.Total,
            FirstStatus: summary.Status.ToString());
    }

    /// <inheritdoc />
    public async Task<UiCollectiveOpApproveResult> ApproveBatchAsync(
        string operationId,
        IReadOnlyList<string> memberIds,
        IReadOnlyDictionary<string, object?>? formInput = null,
        CancellationToken ct = default)
    {
        // Operation scope from resolved identity.
        var scope = MakeOperationScope();

        var approveResult = await _approve.ApproveAsync(operationId, memberIds, scope, formInput, ct).ConfigureAwait(false);

        // When the caller holds no mandate on any pending member, report the
        // op's current split instead of failing.
        if (!approveResult.IsSuccess
            && string.Equals(approveResult.Error, "E_MANDATE_ALL_INELIGIBLE", StringComparison.Ordinal))
        {
            var statusResult = await _status.StatusAsync(operationId, scope, ct).ConfigureAwait(false);
            if (!statusResult.IsSuccess)
            {
                throw new InvalidOperationException(
                    $"Collective-op status read failed: {statusResult.Error}");
            }
            var statusSummary = statusResult.Value!;
            // Members that are neither achieved, diverged nor failed are still open; e.g. Total
            // 10, Achieved 4, Diverged 1, Failed 2 gives 3.
            var notTerminal = statusSummary.Total - statusSummary.Achieved - statusSummary.Diverged - statusSummary.Failed;
            // TotalPending carries the open count and nothing is reported as approved.
            return new UiCollectiveOpApproveResult(
                TotalPending: notTerminal,
                Approved: 0,
                Achieved: statusSummary.Achieved,
                Failed: statusSummary.Failed,
                Drifted: Array.Empty<UiDriftedMember>());
        }
        if (!approveResult.IsSuccess)
        {
            throw new InvalidOperationException($"Collective-op approve failed: {approveResult.Error}");
        }

        // Read op state for the fresh Achieved/Failed/Pending split.
        var summaryResult = await _status.StatusAsync(operationId, scope, ct).ConfigureAwait(false);
        if (!summaryResult.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Collective-op status read failed after approve: {summaryResult.Error}");
        }

        var summary = summaryResult.Value!;
        // Same open-member arithmetic as the ineligible branch, read after approve so it reflects
        // what the approval just changed.
        var totalPending = summary.Total - summary.Achieved - summary.Diverged - summary.Failed;
        // Members the approve step skipped are reported as drifted together with the reason it
        // gave.
        var drifted = approveResult.Skipped
            .Select(sk => new UiDriftedMember(sk.MemberId, sk.Reason))
            .ToList();
        return new UiCollectiveOpApproveResult(
            TotalPending: totalPending,
            Approved: memberIds.Distinct(StringComparer.Ordinal).Count() - drifted.Count,
            Achieved: summary.Achieved,
            Failed: summary.Failed,
            Drifted: drifted);
    }

    /// <inheritdoc />
    public async Task<UiCollectiveOpStatusResult> GetBatchStatusAsync(
        string operationId,
        CancellationToken ct = default)
    {
        var scope = MakeOperationScope();
        var statusResult = await _status.StatusAsync(operationId, scope, ct).ConfigureAwait(false);
        if (!statusResult.IsSuccess)
        {
            throw new InvalidOperationException($"Collective-op status failed: {statusResult.Error}");
        }
        var summary = statusResult.Value!;
        // Member detail is loaded straight from the repository, outside the scoped status call; if
        // nothing loads, the list is empty while the totals still come from the summary.
        var op = await _repo.LoadAsync(operationId, ct).ConfigureAwait(false);
        IReadOnlyList<UiCollectiveOpMemberStatus> members = op is null
            ? Array.Empty<UiCollectiveOpMemberStatus>()
            : op.Members.Values
                .Select(m => new UiCollectiveOpMemberStatus(
                    Id: m.Member.EntityId,
                    Outcome: m.Outcome?.ToString() ?? "Pending",
                    LastError: m.LastError))
                .ToList();
        return new UiCollectiveOpStatusResult(
            OpStatus: summary.Status.ToString(),
            Total: summary.Total,
            Achieved: summary.Achieved,
            Failed: summary.Failed,
            Members: members);
    }

    /// <summary>
    /// Resolves the per-action tenant + actor pair from
    /// <see cref="_identity"/>. Throws when the tenant is missing.
    /// </summary>
    private (string TenantId, string UserId, string? Email) ResolveIdentity()
    {
        // A missing tenant throws, but a missing user falls back to "system", so actions can still
        // run without a signed-in user id.
        var tenant = _identity.TenantId
            ?? throw new InvalidOperationException("Tenant context required for this action.");
        var actor = _identity.UserId ?? "system";
        return (tenant, actor, _identity.Email);
    }

    /// <summary>
    /// Builds the <see cref="OperationScope"/> for a batch action from the
    /// resolved <see cref="_identity"/>. Tenant + initiator come from the same
    /// place <see cref="FireAsync"/> resolves identity, so the mandate-holder
    /// check runs against the actual approver.
    /// </summary>
    private OperationScope MakeOperationScope()
    {
        var (tenantId, userId, _) = ResolveIdentity();
        return new OperationScope(
            UserId: userId,
            TenantId: tenantId);
    }

    private static ElectionMode ParseMode(string? s)
    {
        // Blank or missing input defaults to Snapshot; the names compare case-insensitively.
        if (string.IsNullOrWhiteSpace(s)) return ElectionMode.Snapshot;
        if (string.Equals(s, "snapshot", StringComparison.OrdinalIgnoreCase)) return ElectionMode.Snapshot;
        if (string.Equals(s, "standing", StringComparison.OrdinalIgnoreCase)) return ElectionMode.Standing;
        throw new ArgumentException($"Unknown election mode '{s}'. Expected 'snapshot' or 'standing'.");
    }

    private static BatchPolicy ParsePolicy(string? s)
    {
        // Blank or missing input defaults to SkipFailed; any other unknown value throws.
        if (string.IsNullOrWhiteSpace(s)) return BatchPolicy.SkipFailed;
        if (string.Equals(s, "skip-failed", StringComparison.OrdinalIgnoreCase)) return BatchPolicy.SkipFailed;
        if (string.Equals(s, "mandate-all", StringComparison.OrdinalIgnoreCase)) return BatchPolicy.MandateAll;
        throw new ArgumentException($"Unknown batch policy '{s}'. Expected 'skip-failed' or 'mandate-all'.");
    }
}
