namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// One per-plugin script call, recorded for auditing.
/// </summary>
public sealed record PluginCallAuditEntry(
    DateTime TimestampUtc,
    string Resource,
    string Operation,
    string ScopeUserId,
    bool Success);
