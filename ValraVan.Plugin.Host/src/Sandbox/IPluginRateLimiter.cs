/*
 * Declares per-plugin rate limiting: acquire attempts, current count and limit.
 */
namespace ValraVan.Plugin.Host.Sandbox;

public interface IPluginRateLimiter
{
	bool TryAcquire(string pluginKey);
	int CurrentCount(string pluginKey);
	int GetLimit(string pluginKey);
}
