using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Workflow.Adapters;

/// <summary>
/// Default Redis-backed mutation-conflict detector.
///
/// Sits on workflow start paths; a Redis blip must NEVER block a workflow.
/// </summary>
public sealed class RedisMutationConflictDetector : IMutationConflictDetector
{
    private const int WindowSeconds = 60;

    private readonly IConnectionMultiplexer _redis;
    private readonly ValraVan.Plugin.Abstractions.Manifest.IPluginAuditLog _auditLog;
    private readonly ILogger<RedisMutationConflictDetector> _logger;

    public RedisMutationConflictDetector(
        IConnectionMultiplexer redis,
        ValraVan.Plugin.Abstractions.Manifest.IPluginAuditLog auditLog,
        ILogger<RedisMutationConflictDetector> logger)
    {
        _redis = redis;
        _auditLog = auditLog;
        _logger = logger;
    }

    public async Task RecordWorkflowStartAsync(string aggregateKey, string templateId, string source, CancellationToken ct = default)
    {
        try
        {
            // One sorted set per aggregate; members are template ids scored by start time in Unix
            // milliseconds.
            var setKey = $"mut-conflict:{aggregateKey}";
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // For example, nowMs 1,000,000 gives sinceMs 940,000, so scores up to 939,999 are
            // dropped.
            var sinceMs = nowMs - (WindowSeconds * 1000L);
            var db = _redis.GetDatabase();

            // Drop members outside the window.
            await db.SortedSetRemoveRangeByScoreAsync(setKey, double.MinValue, sinceMs - 1);

            // Snapshot prior members BEFORE adding the new one.
            var prior = await db.SortedSetRangeByScoreAsync(setKey, sinceMs, double.MaxValue);

            // A template starting again overwrites its own member's score, so each template
            // appears once per set.
            await db.SortedSetAddAsync(setKey, templateId, nowMs);
            // Expiry at twice the window lets an idle set vanish while one written within the last
            // window is never lost.
            await db.KeyExpireAsync(setKey, TimeSpan.FromSeconds(WindowSeconds * 2));

            foreach (var p in prior)
            {
                // A repeat start of the same template is not counted as a conflict with itself.
                if (p.ToString() == templateId) continue;
                try
                {
                    await _auditLog.LogAsync(new PluginAuditEvent(
                        source,
                        "potential-mutation-conflict",
                        $"templates=[{p}, {templateId}] aggregate={aggregateKey} window={WindowSeconds}s",
                        default,
                        null,
                        null), ct);
                }
                catch (Exception auditEx)
                {
                    // One failed audit write is logged and the loop continues, so the other
                    // overlaps are still reported.
                    _logger.LogWarning(auditEx,
                        "Mutation-conflict audit emit failed (non-fatal) for {Aggregate}", aggregateKey);
                }
            }
        }
        catch (Exception ex)
        {
            // Workflow start paths must not block on telemetry. Log + move on.
            _logger.LogWarning(ex,
                "Mutation-conflict detector failed (non-fatal) for {Aggregate}", aggregateKey);
        }
    }
}
