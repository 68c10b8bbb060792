using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Lightweight in-process audit sink for plugin security events.
/// </summary>
/// <remarks>
/// <para>
/// Writes every event through the host's <see cref="ILogger{TCategoryName}"/>,
/// tagged with a stable <c>EventType</c> and <c>PluginName</c> so operators
/// can filter on them in their log sink of choice. Also keeps a bounded
/// in-memory buffer (size <c>1000</c>) for quick diagnostic lookups via
/// <see cref="GetRecentAsync"/>.
/// </para>
/// <para>
/// This type is deliberately simple: no persistence, no retention policy,
/// no indexing. Operators who want durable audit trails should subscribe
/// to the ILogger pipeline instead — every entry is already structured.
/// </para>
/// </remarks>
public sealed class PluginAuditLog : IPluginAuditLog
{
    // Alignment: cap retained in-memory events at a fixed size; oldest events are dropped past this limit.
    // Failure mode: raising this trades diagnostics for memory usage on long-running hosts.
    internal const int MaxRetainedEvents = 1000;

    private readonly ILogger<PluginAuditLog> _logger;
    private readonly ConcurrentQueue<PluginAuditEvent> _recentEvents = new();
    private int _count;

    /// <summary>Initializes a new instance of the <see cref="PluginAuditLog"/> class.</summary>
    public PluginAuditLog(ILogger<PluginAuditLog> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // Alignment: always forward audit events to ILogger so operators see one consistent diagnostic sink.
    // Failure mode: skipping the logger makes plugin denials invisible in standard log aggregation.
    /// <inheritdoc />
    public Task LogAsync(PluginAuditEvent evt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Unknown event types map to Debug, so a new event name is hidden at default log levels
        // until added to GetLogLevel.
        var level = GetLogLevel(evt.EventType);
        _logger.Log(
            level,
            "PluginAudit [{EventType}] Plugin={PluginName} — {Details}",
            evt.EventType,
            evt.PluginName,
            evt.Details);

        _recentEvents.Enqueue(evt);
        // The count is kept apart from the queue because ConcurrentQueue.Count is not a cheap
        // snapshot; enqueue happens before increment, so the count can lag the queue briefly but
        // never lead it.
        Interlocked.Increment(ref _count);

        // Evict oldest events until the count reaches the cap.
        // Interlocked ensures we do one TryDequeue per increment so the
        // cap is exact, not amortised.
        while (Volatile.Read(ref _count) > MaxRetainedEvents)
        {
            // Under concurrent writers the queue may briefly hold more than 1000 events; each
            // writer trims until the count is back at the cap.
            if (_recentEvents.TryDequeue(out _))
                Interlocked.Decrement(ref _count);
            else
                break;
        }

        return Task.CompletedTask;
    }

    // Alignment: support operator diagnostics via a bounded recent list without scanning external logs.
    // Failure mode: it is not a durable audit store — restart or cap pressure drops older entries.
    /// <inheritdoc />
    public Task<IReadOnlyList<PluginAuditEvent>> GetRecentAsync(
        string pluginName,
        int limit = 100,
        CancellationToken ct = default)
    {
        // Works on a snapshot, so events logged during the call are not seen and enumeration never
        // races writers.
        var all = _recentEvents.ToArray();
        if (!string.IsNullOrWhiteSpace(pluginName))
        {
            all = all.Where(e => string.Equals(e.PluginName, pluginName, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        // Reversed so the newest come first; with limit 100 and 1000 retained, the 100 most recent
        // matching events are returned. A blank plugin name returns all plugins.
        var result = all.Reverse().Take(limit).ToList();
        return Task.FromResult<IReadOnlyList<PluginAuditEvent>>(result);
    }

    private static LogLevel GetLogLevel(string eventType) => eventType switch
    {
        "hash_mismatch" => LogLevel.Warning,
        "http_blocked" => LogLevel.Warning,
        "load_rejected" => LogLevel.Warning,
        "service_denied" => LogLevel.Information,
        "approval_required" => LogLevel.Information,
        "config_missing" => LogLevel.Information,
        "load_approved" => LogLevel.Debug,
        "service_granted" => LogLevel.Debug,
        _ => LogLevel.Debug
    };
}
