using System.Collections.Concurrent;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Registry of (user, tenant) pairs with a bound Telegram chat that the long-poll task keeps polling
/// on top of its configured default bot; each entry is polled with that user's own bot token.
/// </summary>
public sealed class TelegramPollTargets
{
    /// <summary>
    /// Keyed by (user, tenant), so a pair appears at most once; the value holds the email.
    /// </summary>
    private readonly ConcurrentDictionary<(string UserId, string TenantId), string> _targets = new();

    /// <summary>Idempotent add — a repeated link/relink refreshes the email without duplicating.</summary>
    public void Add(string userId, string tenantId, string email = "")
    {
        // Pairs with an empty user or tenant are ignored so the poller never gets a partial key.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId)) return;
        // A null email is stored as empty.
        _targets[(userId, tenantId)] = email ?? "";
    }

    /// <summary>Unlink → that (user, tenant) stops being polled (its bot has no bound chat now).</summary>
    public void Remove(string userId, string tenantId)
        => _targets.TryRemove((userId, tenantId), out _);

    /// <summary>(userId, tenantId, email) snapshot for the poll → resolve bridge.</summary>
    public IReadOnlyList<(string UserId, string TenantId, string Email)> Snapshot()
    {
        // Copied into a new list so the poller iterates a stable view while Add/Remove run
        // concurrently.
        var list = new List<(string, string, string)>();
        list.AddRange(_targets.Select(kv => (kv.Key.UserId, kv.Key.TenantId, kv.Value)));
        return list.AsReadOnly();
    }

    public int Count => _targets.Count;
}
