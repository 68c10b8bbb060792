/*
 * Stores audit events as database rows through EF Core and reads them back with filtered queries.
 * Writes map each event to an entity in ToEntity, which stores enums as their names and metadata
 * as JSON. Every read goes through Range, which adds the optional time window, sorts newest first
 * and caps the row count, then maps rows back through ToModel. Log is a fire-and-forget wrapper
 * over LogAsync that only logs its failures.
 */
using System.Text.Json;
using ValraVan.Application.Audit;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Audit;

public sealed class PostgresAuditLogger : IAuditLogger
{
   private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;
   private readonly ILogger<PostgresAuditLogger> _logger;

   public PostgresAuditLogger(
      IDbContextFactory<ValraVanDbContext> dbFactory,
      ILogger<PostgresAuditLogger> logger)
   {
      _dbFactory = dbFactory;
      _logger = logger;
   }

   public async Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
   {
      // Each call creates and disposes its own context, so concurrent calls never share a change
      // tracker.
      await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      db.AuditEvents.Add(ToEntity(auditEvent));
      await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
   }

   public void Log(AuditEvent auditEvent)
   {
      // The returned task is discarded and the continuation runs only on fault. It logs a warning,
      // so the caller never sees a failed write and the row is not retried.
      _ = LogAsync(auditEvent).ContinueWith(
         t => _logger.LogWarning(t.Exception, "Durable audit write failed for {Action}", auditEvent.Action),
         TaskContinuationOptions.OnlyOnFaulted);
   }

   public async Task<IReadOnlyList<AuditEvent>> GetByActorAsync(
      string actorId,
      DateTime? from = null,
      DateTime? until = null,
      int limit = 100,
      CancellationToken cancellationToken = default)
   {
      await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      var query = db.AuditEvents.Where(e => e.ActorId == actorId);
      return await Range(query, from, until, limit, cancellationToken).ConfigureAwait(false);
   }

   public async Task<IReadOnlyList<AuditEvent>> GetByResourceAsync(
      string resourceType,
      string? resourceId = null,
      DateTime? from = null,
      DateTime? until = null,
      int limit = 100,
      CancellationToken cancellationToken = default)
   {
      await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      var query = db.AuditEvents.Where(e => e.ResourceType == resourceType);
      // A null, empty or whitespace resourceId applies no resource-id filter and returns every
      // event of the resource type.
      if (!string.IsNullOrWhiteSpace(resourceId)) query = query.Where(e => e.ResourceId == resourceId);
      return await Range(query, from, until, limit, cancellationToken).ConfigureAwait(false);
   }

   public async Task<IReadOnlyList<AuditEvent>> GetByActionAsync(
      AuditAction action,
      DateTime? from = null,
      DateTime? until = null,
      int limit = 100,
      CancellationToken cancellationToken = default)
   {
      await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      // Actions are stored by enum name in ToEntity, so the filter compares against the name
      // string.
      var name = action.ToString();
      var query = db.AuditEvents.Where(e => e.Action == name);
      return await Range(query, from, until, limit, cancellationToken).ConfigureAwait(false);
   }

   public async Task<IReadOnlyList<AuditEvent>> GetRecentAsync(
      int limit = 100,
      CancellationToken cancellationToken = default)
   {
      await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      return await Range(db.AuditEvents, null, null, limit, cancellationToken).ConfigureAwait(false);
   }

   private static async Task<IReadOnlyList<AuditEvent>> Range(
      IQueryable<AuditEventEntity> q, DateTime? from, DateTime? to, int limit, CancellationToken ct)
   {
      // Both bounds are inclusive, and either may be left out to make the range open-ended.
      if (from.HasValue) q = q.Where(a => a.Timestamp >= from.Value);
      if (to.HasValue) q = q.Where(a => a.Timestamp <= to.Value);
      // Limit is clamped to 1..10000, so 0 or a negative limit returns at most one row and 50000
      // returns at most 10000.
      var rows = await q.OrderByDescending(a => a.Timestamp)
         .Take(Math.Clamp(limit, 1, 10000)).ToListAsync(ct).ConfigureAwait(false);
      return rows.Select(ToModel).ToList();
   }

   /// <summary>
   /// Enums are stored as their names, so renaming a member makes older rows fall back to defaults
   /// in ToModel. Metadata is serialized only when present; otherwise the column stays null.
   /// </summary>
   private static AuditEventEntity ToEntity(AuditEvent e) => new()
   {
      Id = e.Id,
      Timestamp = e.Timestamp,
      Action = e.Action.ToString(),
      Outcome = e.Outcome.ToString(),
      ActorId = e.ActorId,
      ActorType = e.ActorType.ToString(),
      TenantId = e.TenantId,
      SessionId = e.SessionId,
      ResourceType = e.ResourceType,
      ResourceId = e.ResourceId,
      Source = e.Source,
      Operation = e.Operation,
      IpAddress = e.IpAddress,
      UserAgent = e.UserAgent,
      DurationMs = e.DurationMs,
      ErrorMessage = e.ErrorMessage,
      MetadataJson = e.Metadata is null ? null : JsonSerializer.Serialize(e.Metadata),
      Description = e.Description
   };

   /// <summary>
   /// Reverses ToEntity. Action, outcome and actor-type names that fail to parse fall back to
   /// Custom, Success and System instead of throwing. Metadata JSON is deserialized into a
   /// string-to-object dictionary.
   /// </summary>
   private static AuditEvent ToModel(AuditEventEntity e) => new()
   {
      Id = e.Id,
      Timestamp = e.Timestamp,
      Action = Enum.TryParse<AuditAction>(e.Action, out var action) ? action : AuditAction.Custom,
      Outcome = Enum.TryParse<AuditOutcome>(e.Outcome, out var outcome) ? outcome : AuditOutcome.Success,
      ActorId = e.ActorId,
      ActorType = Enum.TryParse<ActorType>(e.ActorType, out var actorType) ? actorType : ActorType.System,
      TenantId = e.TenantId,
      SessionId = e.SessionId,
      ResourceType = e.ResourceType,
      ResourceId = e.ResourceId,
      Source = e.Source,
      Operation = e.Operation,
      IpAddress = e.IpAddress,
      UserAgent = e.UserAgent,
      DurationMs = e.DurationMs,
      ErrorMessage = e.ErrorMessage,
      Metadata = e.MetadataJson is null ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(e.MetadataJson),
      Description = e.Description
   };
}
