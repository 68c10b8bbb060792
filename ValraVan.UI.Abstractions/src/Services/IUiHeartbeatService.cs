using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>Facade over the heartbeat: memory readout, histogram, simulation and the
    /// silent-event summary.</summary>
    public interface IUiHeartbeatService
    {
        /// <summary>The last <paramref name="limit"/> kernel observations.</summary>
        Task<IReadOnlyList<UiHeartbeatMemoryEntry>> GetMemoryAsync(int limit, CancellationToken ct = default);
        /// <summary>
        /// Histogram for the heartbeat readout.
        /// </summary>
        Task<UiHeartbeatHistogram> GetHistogramAsync(CancellationToken ct = default);
        /// <summary>
        /// Runs a simulation; the string result is nullable.
        /// </summary>
        Task<string?> SimulateAsync(UiHeartbeatSimulateRequest request, CancellationToken ct = default);
        /// <summary>
        /// Silent events over the past hours, keeping the top buckets.
        /// </summary>
        Task<IReadOnlyList<UiSilentEventBucket>> GetSilentSummaryAsync(int hours, int top, CancellationToken ct = default);
    }
}
