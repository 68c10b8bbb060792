using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// Focus landscape + archive presentation.
    /// </summary>
    public interface IUiLandscapeService
    {
        /// <summary>Live focuses + parked-signature classes for the current user.</summary>
        Task<UiLandscapeResponse> GetLandscapeAsync(CancellationToken ct = default);

        /// <summary>Archived focuses.</summary>
        Task<IReadOnlyList<UiArchivedFocus>> GetArchiveAsync(CancellationToken ct = default);
    }
}
