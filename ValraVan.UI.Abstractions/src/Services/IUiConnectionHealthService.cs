using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Plugin connection health, split into a cached read and an explicit probe so list pages never
/// trigger a probe.
/// </summary>
public interface IUiConnectionHealthService
{
    /// <summary>Last cached probe result, or null when no probe has run since the
    /// process started (the Plugins index renders this — NEVER probes).</summary>
    Task<UiConnectionHealth?> GetCachedAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>Probe now (manual Test click on the detail page) and cache the result.</summary>
    Task<UiConnectionHealth> GetOrProbeAsync(string pluginKey, CancellationToken ct = default);
}
