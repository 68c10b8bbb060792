using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Asks an agent for its point of view on an inbox item.</summary>
public interface IUiInboxAgentPovService
{
    /// <summary>
    /// Requests the agent's view on one inbox item.
    /// </summary>
    Task<UiAgentPov> AskAsync(string itemId, CancellationToken ct = default);
}
