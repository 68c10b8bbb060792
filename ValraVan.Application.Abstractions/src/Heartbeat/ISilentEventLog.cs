namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// Records a silent (non-surfacing) event a plugin acted on. Backed by the
/// local <c>heartbeat_silent_log</c> table (separate from
/// <c>plugin_event_log</c>), so volume never pollutes the surfaced-events
/// log. The plugin id is bound into the store, not passed here — a plugin
/// can only write its own rows.
/// </summary>
public interface ISilentEventLog
{
    /// <summary>
    /// No plugin id is taken here, because the store is already bound to one plugin and only writes
    /// that plugin's rows.
    /// </summary>
    Task WriteAsync(SilentEventRecord record, CancellationToken ct = default);
}
