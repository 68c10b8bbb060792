/*
 * Supplies the list of edge location options that are offered as bridge choices.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiEdgeLocationService
{
    Task<IReadOnlyList<UiEdgeLocationOption>> GetBridgeOptionsAsync(CancellationToken cancellationToken = default);
}
