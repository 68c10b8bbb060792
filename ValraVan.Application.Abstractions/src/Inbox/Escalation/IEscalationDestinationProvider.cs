using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox.Escalation;

/// <summary>
/// A kind of thing that an inbox item can be escalated *to*. It backs the
/// destination, recipient and priority lookups of the escalation form.</summary>
public interface IEscalationDestinationProvider
{
    /// <summary>Stable machine key that identifies the provider.</summary>
    string ChannelKey { get; }

    /// <summary>Human name for the provider.</summary>
    string DisplayName { get; }

    /// <summary>Whether the provider serves every channel rather than a
    /// specific one.</summary>
    bool IsCrossChannel { get; }

    /// <summary>Whether this provider applies to the channel of
    /// <paramref name="ctx"/>.</summary>
    bool AppliesTo(EscalationContext ctx);

    /// <summary>Whether this provider can actually produce a destination for
    /// <paramref name="ctx"/>.</summary>
    bool IsActive(EscalationContext ctx);

    /// <summary>Whether the provider's external system is actually wired up for
    /// <paramref name="ctx"/> within <paramref name="scope"/>.</summary>
    Task<bool> IsConfiguredAsync(
        EscalationContext ctx,
        ScopeContext      scope,
        CancellationToken ct = default);

    /// <summary>Search containers (projects / repos / channels) matching
    /// <paramref name="query"/>.</summary>
    Task<IReadOnlyList<EscalationTarget>> SearchTargetsAsync(
        EscalationContext ctx,
        string            query,
        ScopeContext      scope,
        CancellationToken ct = default);

    /// <summary>People (recipients / assignees) inside the picked
    /// <paramref name="containerId"/>, filtered by <paramref name="query"/>.
    /// Default no-op so non-person providers need not implement it.</summary>
    Task<IReadOnlyList<EscalationTarget>> SearchRecipientsAsync(
        EscalationContext ctx,
        string            containerId,
        string            query,
        ScopeContext      scope,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EscalationTarget>>(Array.Empty<EscalationTarget>());

    /// <summary>Priority / category options from the provider.</summary>
    Task<IReadOnlyList<EscalationPriorityOption>> GetPriorityOptionsAsync(
        EscalationContext ctx,
        ScopeContext      scope,
        CancellationToken ct = default);
}
