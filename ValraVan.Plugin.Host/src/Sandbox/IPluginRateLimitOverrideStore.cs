/*
 * Declares per-plugin rate-limit overrides: read one, set or clear one asynchronously (limit is
 * nullable), and list all.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Host.Sandbox;

public interface IPluginRateLimitOverrideStore
{
	int? GetOverride(string pluginKey);
	Task SetAsync(string pluginKey, int? limit, CancellationToken cancellationToken = default);
	IReadOnlyDictionary<string, int> GetAll();
}
