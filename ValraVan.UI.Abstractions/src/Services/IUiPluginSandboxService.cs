/*
 * Reads a sandbox row for each plugin and sets a plugin's per-minute rate limit, which may be
 * null.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiPluginSandboxService
{
    Task<IReadOnlyList<UiPluginSandboxRow>> GetAllAsync(CancellationToken ct = default);
    Task SetRateLimitAsync(string pluginKey, int? perMinute, CancellationToken ct = default);
}
