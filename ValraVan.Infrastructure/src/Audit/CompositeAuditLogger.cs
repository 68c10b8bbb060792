/*
 * Each audit write goes to a durable Postgres logger and then to a second, hot logger, and every
 * query is answered by the durable logger alone. In LogAsync a failed durable write throws to the
 * caller and the hot write is skipped. A failed hot write is swallowed, so the caller sees success
 * once the durable row is saved.
 */
using ValraVan.Application.Audit;

namespace ValraVan.Infrastructure.Audit;

public sealed class CompositeAuditLogger : IAuditLogger
{
   private readonly IAuditLogger _hot;
   private readonly PostgresAuditLogger _durable;

   public CompositeAuditLogger(IAuditLogger hot, PostgresAuditLogger durable)
   {
      _hot = hot;
      _durable = durable;
   }

   public async Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
   {
      await _durable.LogAsync(auditEvent, cancellationToken).ConfigureAwait(false);
      try { await _hot.LogAsync(auditEvent, cancellationToken).ConfigureAwait(false); }
      catch { /* hot tier is best-effort */ }
   }

   public void Log(AuditEvent auditEvent)
   {
      // The durable Log starts a background write and returns at once, so the hot write here does
      // not wait for the row to be saved.
      _durable.Log(auditEvent);
      try { _hot.Log(auditEvent); } catch { /* hot tier is best-effort */ }
   }

   public Task<IReadOnlyList<AuditEvent>> GetByActorAsync(string actorId, DateTime? from = null,
      DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default)
      => _durable.GetByActorAsync(actorId, from, until, limit, cancellationToken);

   public Task<IReadOnlyList<AuditEvent>> GetByResourceAsync(string resourceType, string? resourceId = null,
      DateTime? from = null, DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default)
      => _durable.GetByResourceAsync(resourceType, resourceId, from, until, limit, cancellationToken);

   public Task<IReadOnlyList<AuditEvent>> GetByActionAsync(AuditAction action, DateTime? from = null,
      DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default)
      => _durable.GetByActionAsync(action, from, until, limit, cancellationToken);

   public Task<IReadOnlyList<AuditEvent>> GetRecentAsync(int limit = 100, CancellationToken cancellationToken = default)
      => _durable.GetRecentAsync(limit, cancellationToken);
}
