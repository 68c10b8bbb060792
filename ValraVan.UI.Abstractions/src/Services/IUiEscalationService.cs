/*
 * Every lookup is scoped by an aggregate key; the target, recipient and priority lookups also take
 * a channel name alongside it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Lookups the escalation dialog needs: channels, targets, recipients and priorities.</summary>
public interface IUiEscalationService
{
    Task<IReadOnlyList<UiEscalationChannel>> ListChannelsAsync(string aggregateKey, CancellationToken ct = default);

    Task<IReadOnlyList<UiEscalationTarget>> SearchTargetsAsync(string channel, string aggregateKey, string query,
        CancellationToken ct = default);

    /// <summary>
    /// Recipients are searched inside one container, named by containerId, and come back in the
    /// same target shape that SearchTargetsAsync returns.
    /// </summary>
    Task<IReadOnlyList<UiEscalationTarget>> SearchRecipientsAsync(string channel, string aggregateKey,
        string containerId, string query, CancellationToken ct = default);

    Task<IReadOnlyList<UiEscalationPriority>> GetPrioritiesAsync(string channel, string aggregateKey,
        CancellationToken ct = default);
}
