using System.Collections.Generic;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Per-plugin mutable ring buffer of recent dispatch audit entries with a monotonic count.
/// </summary>
public interface IPluginCallAuditRing
{
	/// <summary>Records a terminal dispatch outcome.</summary>
	void Record(string pluginKey, PluginCallAuditEntry entry);

	/// <summary>Returns up to <paramref name="max"/> most-recent entries (most-recent first).</summary>
	IReadOnlyList<PluginCallAuditEntry> GetRecent(string pluginKey, int max = 50);

	/// <summary>Returns an immutable snapshot for external consumers.</summary>
	PluginCallAuditSnapshot GetSnapshot(string pluginKey);
}
