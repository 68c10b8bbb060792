using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.Plugin.Mail.Arrival;

/// <summary>
/// Mutable, in-memory registry of (tenantId, userId) pairs whose mailboxes
/// should be polled. Registration is in-process and lost on restart.
/// </summary>
public sealed class MailPollTargets
{
    /// <summary>
    /// Keyed by the tenant and user pair, so re-adding the same pair replaces its e-mail instead of
    /// making a duplicate entry.
    /// </summary>
    private readonly ConcurrentDictionary<(string TenantId, string UserId), string> _targets = new();

    /// <summary>
    /// Registers a mailbox for periodic polling.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="userId">User identifier.</param>
    /// <param name="email">Optional e-mail address (defaults to empty string).</param>
    public void Add(string tenantId, string userId, string email = "")
    {
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            return; // silently ignore invalid arguments
        // The indexer adds or overwrites, so a later call with a new address updates the existing
        // target.
        _targets[(tenantId, userId)] = email ?? string.Empty; // Ensure non-null email value
    }

    /// <summary>
    /// Removes a mailbox from the polling registry if present.
    /// </summary>
    /// <param name="tenantId">Tenant identifier.</param>
    /// <param name="userId">User identifier.</param>
    public void Remove(string tenantId, string userId) => _targets.TryRemove((tenantId, userId), out _); // TryRemove returns false when missing — no exception

    /// <summary>
    /// Returns a snapshot of all registered targets as triples: tenantId, userId, email.
    /// </summary>
    /// <returns>A read-only list of registered mail poll targets.</returns>
    public IReadOnlyList<(string TenantId, string UserId, string Email)> Snapshot()
    {
        // Copying into a new list detaches the result from later changes to the registry.
        var list = new List<(string, string, string)>();
        // Enumerating a ConcurrentDictionary takes no lock and throws nothing if other threads add
        // or remove meanwhile, so the copy may mix states from during the walk.
        list.AddRange(_targets.Select(kv => (kv.Key.TenantId, kv.Key.UserId, kv.Value)));
        return list.AsReadOnly(); // wrap as read-only snapshot
    }

    /// <summary>
    /// Gets the number of currently registered poll targets.
    /// </summary>
    public int Count => _targets.Count; // Expose number of targets
}
