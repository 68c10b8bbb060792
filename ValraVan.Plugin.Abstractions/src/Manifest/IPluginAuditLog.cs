namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// DI-injectable audit log for plugin lifecycle events and service access.
/// </summary>
public interface IPluginAuditLog
{
    Task LogAsync(PluginAuditEvent evt, CancellationToken ct = default);
    /// <summary>
    /// Returns at most limit events, 100 by default.
    /// </summary>
    Task<IReadOnlyList<PluginAuditEvent>> GetRecentAsync(string pluginName, int limit = 100, CancellationToken ct = default);
}
