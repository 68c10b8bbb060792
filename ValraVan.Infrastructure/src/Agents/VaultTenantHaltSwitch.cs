using System.Collections.Concurrent;
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Abstractions.Agents;
using ValraVan.Application.Audit;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Agents;

/// <summary>
/// Tenant kill-switch persisted in the configuration vault — a superior runtime
/// switch: flipping it HALTS AI-agent dispatch and retrieval with no restart and
/// no code ship. Advisory-only agents mean a halt only stops recommendations; the
/// human workflow is unaffected. Reads cache for a few seconds to avoid hammering
/// the store on the per-step dispatch path; writes are audited.
/// </summary>
public sealed class VaultTenantHaltSwitch : ITenantHaltSwitch
{
   private const string Key = "agents:halted";
   private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);

   private readonly IConfigurationStore _store;
   private readonly IAuditLogger? _audit;
   private readonly ILogger<VaultTenantHaltSwitch> _logger;
   private readonly ConcurrentDictionary<string, (bool halted, DateTime asOf)> _cache = new();

   public VaultTenantHaltSwitch(IConfigurationStore store, ILogger<VaultTenantHaltSwitch> logger,
      IAuditLogger? audit = null)
   {
      _store = store;
      _logger = logger;
      _audit = audit;
   }

   public async Task<bool> IsHaltedAsync(string tenantId, CancellationToken ct = default)
   {
      // A cached value is trusted for up to 10 seconds, so a flip made through another instance or
      // straight in the store can take that long to show here.
      if (_cache.TryGetValue(tenantId, out var cached) && DateTime.UtcNow - cached.asOf < CacheTtl)
         return cached.halted;

      // The key does not include the tenant id, so every tenant reads and writes the same stored
      // value; only the cache is kept per tenant.
      var halted = await _store.GetAsync(Key, false, ct).ConfigureAwait(false);
      _cache[tenantId] = (halted, DateTime.UtcNow);
      return halted;
   }

   public async Task SetHaltedAsync(string tenantId, bool halted, string actor, CancellationToken ct = default)
   {
      // The store is written before the cache, so a failed write leaves the cache unchanged and
      // throws before any log or audit entry.
      await _store.SetAsync(Key, halted, null, ct).ConfigureAwait(false);
      // Refreshing the cache here lets the flip take effect at once on this instance without
      // waiting for the 10-second expiry.
      _cache[tenantId] = (halted, DateTime.UtcNow);

      _logger.LogWarning("TENANT KILL-SWITCH {State} by {Actor} (tenant {Tenant})",
         halted ? "ENGAGED" : "RELEASED", actor, tenantId);

      if (_audit is not null)
      {
         // An audit failure is logged and swallowed, so the switch change stands even when no
         // audit record is written.
         try
         {
            await _audit.LogAsync(new AuditEvent
            {
               Action = AuditAction.ConfigurationChange,
               ActorId = actor,
               TenantId = tenantId,
               ResourceType = "tenant-kill-switch",
               Operation = halted ? "agents_halted" : "agents_resumed",
               Source = "admin-ui"
            }, ct).ConfigureAwait(false);
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, "Failed to audit kill-switch flip for {Tenant}", tenantId);
         }
      }
   }
}
