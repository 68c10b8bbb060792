using Microsoft.Extensions.Logging;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>The reference <see cref="ICollectiveActionDriver"/> for
/// <see cref="LifecycleActionRef"/> — drives lifecycle-transition operations through
/// <see cref="ILifecycleEnginePort"/> → <see cref="ILifecycleEngine"/>, so collective
/// operations reuse the same engine that drives entity-instance lifecycles.</summary>
public sealed class LifecycleActionDriver : ICollectiveActionDriver
{
    private readonly ILifecycleSchemeStore schemes;
    private readonly IEntityLifecycleAdapterRegistry adapters;
    private readonly ILifecycleEnginePort engine;

    public LifecycleActionDriver(
        ILifecycleSchemeStore schemes,
        IEntityLifecycleAdapterRegistry adapters,
        ILifecycleEnginePort engine)
    {
        this.schemes = schemes;
        this.adapters = adapters;
        this.engine = engine;
    }

    /// <summary>
    /// Only claims lifecycle refs; any other ActionRef kind is left for other drivers.
    /// </summary>
    public bool CanDrive(ActionRef action) => action is LifecycleActionRef;

    public async Task<bool> IsResolvableAsync(ActionRef action, CancellationToken ct = default)
    {
        if (action is not LifecycleActionRef r)
        {
            return false;
        }
        // Resolvable needs all three: the scheme version exists, it declares the named transition
        // (ordinal match), and its adapter key is registered.
        var scheme = await this.ResolveSchemeAsync(r, ct).ConfigureAwait(false);
        return scheme is not null
            && scheme.Transitions.Any(t => string.Equals(t.Name, r.TransitionName, StringComparison.Ordinal))
            && this.adapters.TryResolve(scheme.AdapterKey, out _);
    }

    /// <summary>Consent is always granted: the action is not OTP-gated.</summary>
    public Task<OtpDisposition> EvaluateConsentAsync(
        ActionRef action, OperationScope scope, CancellationToken ct = default)
        => Task.FromResult(OtpDisposition.NotGated);

    public async Task<bool> IsAtTargetAsync(
        MemberRef member, ActionRef action, CancellationToken ct = default)
    {
        var (scheme, r) = await this.ResolveAsync(action, ct).ConfigureAwait(false);
        if (scheme is null || r is null || !this.adapters.TryResolve(scheme.AdapterKey, out var adapter))
        {
            return false;
        }

        // A member whose state cannot be read is never reported done, so the caller still attempts
        // the transition.
        var state = await adapter.ReadStateAsync(ToEntityRef(member), ct).ConfigureAwait(false);
        if (state is null)
        {
            return false;
        }

        var doneStates = scheme.Transitions
            .Where(t => string.Equals(t.Name, r.TransitionName, StringComparison.Ordinal))
            .Select(t => t.ToStateId)
            .ToHashSet(StringComparer.Ordinal);
        // "At target" = the transition's destination state is reached AND that destination
        // has no further outgoing transitions of the same kind — i.e. the member has
        // departed for the completed state (e.g. Active → Completed via Assign). While a
        // member is still in a state from which the action can be performed, the action
        // must NOT report itself done.
        bool canStillPerformHere = scheme.OutgoingFrom(state)
            .Any(t => string.Equals(t.Name, r.TransitionName, StringComparison.Ordinal));

        // A state that is both a destination and a source of the same transition counts as not
        // done, e.g. a self-loop A→A named Retry never reports at target.
        return doneStates.Contains(state) && !canStillPerformHere;
    }

    public async Task<MemberActionResult> ApplyAsync(
        MemberRef member,
        ActionRef action,
        IReadOnlyDictionary<string, object> formInput,
        CancellationToken ct = default)
    {
        var (scheme, r) = await this.ResolveAsync(action, ct).ConfigureAwait(false);
        if (scheme is null || r is null)
        {
            return new MemberActionResult(
                MemberActionOutcomeKind.Failed, "lifecycle_scheme_not_found");
        }

        // Idempotency: a member already at its target needs no fire.
        if (await this.IsAtTargetAsync(member, action, ct).ConfigureAwait(false))
        {
            return new MemberActionResult(MemberActionOutcomeKind.NoOp);
        }

        // Every fire is attributed to the member's own tenant with a fixed actor name, never to
        // the user who started the operation.
        var actor = new LifecycleActor(member.TenantId, "collective-op");
        var result = await this.engine.FireAsync(
                scheme,
                ToEntityRef(member),
                actor,
                r.TransitionName,
                context: null,
                formInput: formInput,
                eventContext: null,
                ct: ct)
            .ConfigureAwait(false);

        // Engine failures are passed through as a hard fail with the engine's own error code and
        // message.
        return result.Success
            ? new MemberActionResult(MemberActionOutcomeKind.Applied)
            : new MemberActionResult(
                MemberActionOutcomeKind.Failed, result.ErrorCode, result.ErrorMessage);
    }

    /// <summary>PM-P10 (F-P10-01), store-and-forward eligibility:
    /// <c>true</c> when the member either sits in a state from which the action's
    /// transition is performable NOW (<c>Active</c>) OR sits in a state the
    /// transition already led to (<c>ReadyForAssignment</c> after <c>Assign</c>).</summary>
    public async Task<bool> IsEligibleAsync(
        MemberRef member, ActionRef action, CancellationToken ct = default)
    {
        var (scheme, r) = await this.ResolveAsync(action, ct).ConfigureAwait(false);
        if (scheme is null || r is null || !this.adapters.TryResolve(scheme.AdapterKey, out var adapter))
        {
            return false;
        }
        var state = await adapter.ReadStateAsync(ToEntityRef(member), ct).ConfigureAwait(false);
        // An unreadable state is treated as the scheme's initial state, so a member with no stored
        // state is eligible when the transition leaves the initial state.
        bool canPerformNow = scheme.OutgoingFrom(state ?? scheme.InitialStateId)
            .Any(t => string.Equals(t.Name, r.TransitionName, StringComparison.Ordinal));
        var destStates = scheme.Transitions
            .Where(t => string.Equals(t.Name, r.TransitionName, StringComparison.Ordinal))
            .Select(t => t.ToStateId)
            .ToHashSet(StringComparer.Ordinal);
        // Unlike canPerformNow, this needs a real state; the initial-state fallback is not applied
        // here.
        bool alreadyMoved = state is not null && destStates.Contains(state);
        return canPerformNow || alreadyMoved;
    }

    private async Task<(LifecycleScheme? Scheme, LifecycleActionRef? Ref)> ResolveAsync(
        ActionRef action, CancellationToken ct)
    {
        if (action is not LifecycleActionRef r)
        {
            // Both tuple items are null here, which callers treat the same as a missing scheme.
            return default;
        }
        return (await this.ResolveSchemeAsync(r, ct).ConfigureAwait(false), r);
    }

    private Task<LifecycleScheme?> ResolveSchemeAsync(
        LifecycleActionRef r, CancellationToken ct)
        => r.SchemeVersion is { } v
            ? this.schemes.GetAsync(r.SchemeId, v, ct)
            : this.schemes.GetLatestAsync(r.SchemeId, ct);

    private static EntityRef ToEntityRef(MemberRef m)
        => new(m.AdapterKey, m.EntityType, m.EntityId, m.TenantId);
}
