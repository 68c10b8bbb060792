using ValraVan.UI.Abstractions.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// The UI server's layout data for the current user.
/// </summary>
public interface IUiLayoutService
{
    /// <summary>
    /// Layout data for the current viewer only.
    /// </summary>
    Task<UiLayoutData> GetLayoutDataAsync(CancellationToken ct = default);
}
