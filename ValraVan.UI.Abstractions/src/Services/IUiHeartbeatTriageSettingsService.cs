using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// The explicit user path for the behavioral-triage settings: read, save and reset.
    /// </summary>
    public interface IUiHeartbeatTriageSettingsService
    {
        /// <summary>The triage settings.</summary>
        Task<UiTriageSettings> GetAsync(CancellationToken ct = default);
        /// <summary>
        /// Validates and saves the settings.
        /// </summary>
        Task<(bool Ok, string Status)> SaveAsync(UiTriageSettings settings, CancellationToken ct = default);
        /// <summary>Clears the user's settings.</summary>
        Task<(bool Ok, string Status)> ResetAsync(CancellationToken ct = default);
    }
}
