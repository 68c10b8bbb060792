/*
 * Decorates the in-process plugin audit log. Every event goes to the inner log first, then, when a
 * durable audit logger was supplied, it is mapped to a plugin-execution audit event. Reads of
 * recent events come only from the inner log. Cancellation still propagates from both writes; any
 * other failure of the durable write becomes a warning.
 */
using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Manifest;

namespace ValraVan.Api.Services;

/// <summary>
/// <see cref="IPluginAuditLog"/> that keeps the in-process <see cref="PluginAuditLog"/> and also
/// writes each plugin security event to the durable audit trail. A failing audit write is
/// logged and never fails the caller.
/// </summary>
public sealed class DurablePluginAuditLog : IPluginAuditLog
{
    /// <summary>Plugin events that record a refusal rather than a grant.</summary>
    private static readonly HashSet<string> DeniedEvents = new(StringComparer.Ordinal)
    {
        "hash_mismatch", "http_blocked", "load_rejected", "service_denied",
    };

    private readonly PluginAuditLog _inner;
    private readonly IAuditLogger? _audit;
    private readonly ILogger<DurablePluginAuditLog> _logger;

    public DurablePluginAuditLog(PluginAuditLog inner, IAuditLogger? audit, ILogger<DurablePluginAuditLog> logger)
    {
        _inner = inner;
        _audit = audit;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task LogAsync(PluginAuditEvent evt, CancellationToken ct = default)
    {
        await _inner.LogAsync(evt, ct).ConfigureAwait(false);
        // With no durable logger, the in-process record stands alone; the inner write has happened
        // either way.
        if (_audit is null) return;
        try
        {
            // The event type is kept as the Operation and also decides the outcome: one of the
            // refusal names gives Denied, and any other name gives Success. An event without a
            // user is attributed to actor id "system" of type System.
            await _audit.LogAsync(new AuditEvent
            {
                Action = AuditAction.PluginExecution,
                Outcome = DeniedEvents.Contains(evt.EventType) ? AuditOutcome.Denied : AuditOutcome.Success,
                ActorId = evt.UserId ?? "system",
                ActorType = evt.UserId is null ? ActorType.System : ActorType.User,
                TenantId = evt.TenantId,
                ResourceType = "plugin",
                ResourceId = evt.PluginName,
                Source = "plugin-host",
                Operation = evt.EventType,
                Description = evt.Details,
                Timestamp = evt.Timestamp,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Plugin audit event {EventType} for {Plugin} was not written to the audit trail",
                evt.EventType, evt.PluginName);
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<PluginAuditEvent>> GetRecentAsync(string pluginName, int limit = 100, CancellationToken ct = default)
        => _inner.GetRecentAsync(pluginName, limit, ct);
}
