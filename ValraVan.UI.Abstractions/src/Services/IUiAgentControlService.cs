using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// Operator-facing agent play/stop toggle — the shared platform-wide halt
    /// every agent's work loop observes. Surfaced on the Diagnostics dashboard.
    /// </summary>
    public interface IUiAgentControlService
    {
        /// <summary>True while the platform-wide agent halt is engaged (no agent leases work).</summary>
        Task<bool> IsHaltedAsync(CancellationToken ct = default);

        /// <summary>Engage (<c>true</c>, stop) or release (<c>false</c>, play) the halt.</summary>
        Task SetHaltedAsync(bool halted, CancellationToken ct = default);
    }
}
