using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// Read + mutate surface for the user's registered agents. Decouples the UI from
    /// agent/Application domain types.
    /// </summary>
    public interface IUiAgentService
    {
        /// <summary>
        /// Agents registered by one user.
        /// </summary>
        Task<IReadOnlyList<UiAgentCard>> GetByUserAsync(string userId, CancellationToken ct = default);
        /// <summary>
        /// Agents open for use; the user id, when given, narrows the list to what that user can
        /// use.
        /// </summary>
        Task<IReadOnlyList<UiAgentCard>> GetAvailableAsync(string? userId = null, CancellationToken ct = default);
        /// <summary>
        /// Null friendly name clears it.
        /// </summary>
        Task UpdateFriendlyNameAsync(string agentId, string? friendlyName, CancellationToken ct = default);
        /// <summary>Flip an agent's borrowability.</summary>
        Task UpdateBorrowableAsync(string agentId, bool borrowable, CancellationToken ct = default);
    }
}
