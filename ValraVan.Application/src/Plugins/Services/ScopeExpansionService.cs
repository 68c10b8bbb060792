/*
 * Keeps scope-expansion state in memory: active expansions keyed by a colon-joined string that
 * starts with tenant then user, plus pending requests and per-user audit lists. Requests are
 * denied at once and written to the audit log. Validation, revocation, listing and cleanup read or
 * remove active expansions, each comparing ExpiresAt with the current UTC time. All audit writes
 * go through RecordAuditInternal, which locks each user's list and caps it at 1000 entries.
 */
using System.Collections.Concurrent;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Scope expansion service implementation.
/// Expansion requests are never auto-approved; this service
/// only manages state, audit, and revocation — it does NOT bypass the human
/// approval gate.
/// </summary>
public class ScopeExpansionService : IScopeExpansionService
{
    private readonly ILogger<ScopeExpansionService> _logger;
    /// <summary>
    /// Keys have the form "tenant:user:...", so looking up an expansion id means scanning every
    /// entry, because the id lives in the value and not in the key.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScopeExpansion> _activeExpansions = new();
    private readonly ConcurrentDictionary<string, PendingExpansionRequest> _pendingRequests = new();
    /// <summary>
    /// Each per-user list is a plain List, so every append and read takes a lock on that list
    /// object.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<ScopeExpansionAudit>> _auditLog = new();

    /// <summary>
    /// Represents a pending scope expansion request awaiting human approval.
    /// </summary>
    private class PendingExpansionRequest
    {
        public required ScopeExpansionRequest Request { get; init; }
        public required ScopeContext Context { get; init; }
        public DateTime RequestedAt { get; init; }
        public required TaskCompletionSource<ScopeExpansionResult> Completion { get; init; }
        public string RequestId { get; init; } = string.Empty;
    }

    public ScopeExpansionService(ILogger<ScopeExpansionService> logger)
    {
        _logger = logger;
    }

    public Task<ScopeExpansionResult> RequestExpansionAsync(
        ScopeExpansionRequest request,
        ScopeContext context,
        CancellationToken cancellationToken = default)
    {
        // Scope expansion is never auto-approved: every request is denied
        // and recorded in the audit log.
        var expansionId = Guid.NewGuid().ToString();

        _logger.LogWarning(
            "Scope expansion requested and denied (pending MCP elicitation): {Type} by user {UserId} - {Reason}",
            request.Type, context.UserId, request.Reason);

        // A fresh GUID is used even for denials, so every denied request gets its own traceable
        // audit id.
        RecordAuditInternal(new ScopeExpansionAudit
        {
            ExpansionId = expansionId,
            UserId = context.UserId,
            TenantId = context.TenantId,
            Type = request.Type,
            Reason = request.Reason,
            Action = "denied",
            Timestamp = DateTime.UtcNow
        });

        // Returns an already-completed task, so the call finishes synchronously.
        return Task.FromResult(new ScopeExpansionResult
        {
            Granted = false,
            DenialReason = "Scope expansion is not enabled. Configure via admin settings."
        });
    }

    public Task<bool> ValidateExpansionAsync(string expansionId, CancellationToken cancellationToken = default)
    {
        // Find expansion in cache
        foreach (var kvp in _activeExpansions)
        {
            // The first matching entry decides the result. Expiry is inclusive: an entry whose
            // ExpiresAt equals now counts as expired and is removed here.
            if (kvp.Value.ExpansionId == expansionId)
            {
                // Check if expired
                if (kvp.Value.ExpiresAt <= DateTime.UtcNow)
                {
                    // Remove expired expansion
                    _activeExpansions.TryRemove(kvp.Key, out _);
                    return Task.FromResult(false);
                }
                return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }

    public Task RecordAuditAsync(ScopeExpansionAudit audit, CancellationToken cancellationToken = default)
    {
        RecordAuditInternal(audit);
        return Task.CompletedTask;
    }

    public Task<List<ScopeExpansionAudit>> GetAuditHistoryAsync(
        string userId,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // A user with no audit history gets an empty list instead of null.
        if (_auditLog.TryGetValue(userId, out var auditList))
        {
            // Reads the list under the lock that RecordAuditInternal holds, so a
            // concurrent append cannot interfere with this enumeration.
            lock (auditList)
            {
                // For example, after 1200 appends the list holds 1000 entries, and with limit 50
                // this returns the 50 newest by Timestamp.
                return Task.FromResult(
                    auditList
                        .OrderByDescending(a => a.Timestamp)
                        .Take(limit)
                        .ToList());
            }
        }
        return Task.FromResult(new List<ScopeExpansionAudit>());
    }

    public Task RevokeAsync(string expansionId, string reason, CancellationToken cancellationToken = default)
    {
        // Find and remove the expansion
        foreach (var kvp in _activeExpansions)
        {
            if (kvp.Value.ExpansionId == expansionId)
            {
                // TryRemove fails if another thread removed the same key between the scan and this
                // call. In that case no revocation is audited, but the loop still stops.
                if (_activeExpansions.TryRemove(kvp.Key, out var expansion))
                {
                    // Parse cache key to get user and tenant info
                    var parts = kvp.Key.Split(':');
                    var userId = parts.Length > 1 ? parts[1] : "unknown";
                    var tenantId = parts.Length > 0 ? parts[0] : "unknown";

                    // Record revocation in audit
                    RecordAuditInternal(new ScopeExpansionAudit
                    {
                        ExpansionId = expansionId,
                        UserId = userId,
                        TenantId = tenantId,
                        Type = expansion.Type,
                        Reason = reason,
                        Action = "revoked",
                        Timestamp = DateTime.UtcNow
                    });

                    _logger.LogInformation(
                        "Scope expansion revoked: {ExpansionId} - {Reason}",
                        expansionId, reason);
                }
                break;
            }
        }
        return Task.CompletedTask;
    }

    public Task<List<ScopeExpansion>> GetActiveExpansionsAsync(string userId, string tenantId, CancellationToken cancellationToken = default)
    {
        // The trailing colon keeps user "u1" from matching keys for "u10". Ordinal comparison
        // makes the match case-sensitive.
        var cachePrefix = $"{tenantId}:{userId}:";
        var now = DateTime.UtcNow;

        var activeExpansions = _activeExpansions
            .Where(kvp => kvp.Key.StartsWith(cachePrefix, StringComparison.Ordinal) && kvp.Value.ExpiresAt > now)
            .Select(kvp => kvp.Value)
            .ToList();

        return Task.FromResult(activeExpansions);
    }

    public Task CleanupExpiredAsync(CancellationToken cancellationToken = default)
    {
        // Clean up expired expansions from cache
        var now = DateTime.UtcNow;
        // Expired keys are collected into a list first, so the removed count is known for the
        // debug log.
        var expiredKeys = _activeExpansions
            .Where(kvp => kvp.Value.ExpiresAt <= now)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            _activeExpansions.TryRemove(key, out _);
        }

        if (expiredKeys.Count > 0)
        {
            _logger.LogDebug("Cleaned up {Count} expired scope expansions", expiredKeys.Count);
        }

        return Task.CompletedTask;
    }

    private void RecordAuditInternal(ScopeExpansionAudit audit)
    {
        // Under contention the factory may run more than once, but only one list is stored. The
        // lock is taken on that stored list.
        var list = _auditLog.GetOrAdd(audit.UserId, _ => []);
        lock (list)
        {
            list.Add(audit);
            // Keep only last 1000 entries per user
            if (list.Count > 1000)
            {
                // Trims the oldest entries in insertion order: at 1001 entries, RemoveRange(0, 1)
                // drops the first one appended.
                list.RemoveRange(0, list.Count - 1000);
            }
        }
    }
}
