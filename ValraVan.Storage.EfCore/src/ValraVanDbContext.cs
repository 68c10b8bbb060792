/*
 * Defines the Entity Framework Core model for the storage layer. One context exposes a set for
 * each table and maps every entity to its table, column names, length limits, defaults, keys and
 * indexes. The provider named in the constructor's options is read back while the model is built,
 * so some mappings differ between PostgreSQL and SQLite: the commit-id default on events, the
 * timestamp default function on inbox items, and the SQL emitted for an in-document JSON lookup.
 * OnModelCreating first registers that JSON function through MapInboxJson and then configures the
 * entities one block at a time, with the two messaging tables taken from configurations supplied
 * by a referenced library.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Domain.Entities;
using ValraVan.Domain.ValueObjects;
using ValraVan.Webhook.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Dispatch.IO.Inbox.EfCore;
using Dispatch.IO.Outbox;
using Dispatch.IO.Outbox.EfCore;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Entity Framework Core database context for ValraVan storage.
/// </summary>
public class ValraVanDbContext : DbContext
{
    /// <summary>
    /// The options carry the database provider. OnModelCreating and MapInboxJson read it back
    /// through Database.ProviderName to pick provider-specific SQL, so a context built with SQLite
    /// options gets a different model from one built with PostgreSQL options.
    /// </summary>
    public ValraVanDbContext(DbContextOptions<ValraVanDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Events table (append-only event log).
    /// </summary>
    public DbSet<EventEnvelopeEntity> Events => Set<EventEnvelopeEntity>();

    /// <summary>
    /// Dead letter messages table.
    /// </summary>
    public DbSet<DeadLetterMessageEntity> DeadLetterMessages => Set<DeadLetterMessageEntity>();

    /// <summary>
    /// Focus snapshots table for context persistence and recall.
    /// </summary>
    public DbSet<FocusSnapshotEntity> FocusSnapshots => Set<FocusSnapshotEntity>();

    /// <summary>
    /// Sidecar context attachments for persistent focuses.
    /// </summary>
    public DbSet<FocusAttachmentEntity> FocusAttachments => Set<FocusAttachmentEntity>();

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so nothing has to assign these
    /// properties. Listing a type here also brings it into the model; a type with no configuration
    /// block below takes its table name, key and columns from EF Core conventions.
    /// </summary>
    public DbSet<InboxItemEntity> InboxItems => Set<InboxItemEntity>();
    public DbSet<InboxRuleEntity> InboxRules => Set<InboxRuleEntity>();
    public DbSet<EventTypeOverrideEntity> InboxEventTypeOverrides => Set<EventTypeOverrideEntity>();
    public DbSet<InboxActivityEntity> InboxActivity => Set<InboxActivityEntity>();
    public DbSet<SilentEventEntity> SilentEvents => Set<SilentEventEntity>();
    /// <summary>
    /// WebhookRegistration comes from the webhook contracts namespace rather than from the storage
    /// entities. Its table, its string key and the JSON conversion of its IP ranges are set in
    /// OnModelCreating.
    /// </summary>
    public DbSet<WebhookRegistration> WebhookRegistrations => Set<WebhookRegistration>();
    public DbSet<AuditEventEntity> AuditEvents => Set<AuditEventEntity>();
    public DbSet<ConsentRuleEventEntity> ConsentRuleEvents => Set<ConsentRuleEventEntity>();

    /// <summary>
    /// Every workflow definition version ever registered. The table
    /// is append-only: the artefact for a (tenant, saga, version) is
    /// immutable once written, so a run that pinned version v keeps
    /// replaying the exact definition it walked.
    /// </summary>
    public DbSet<SagaDefinitionEntity> SagaDefinitions => Set<SagaDefinitionEntity>();

    /// <summary>
    /// Several domain types, such as ExperienceCategory, Tenant, AgentThread and Experience, are
    /// mapped as they stand, without a storage entity in between. Their dictionary and object
    /// members need the JSON converters and comparers configured in OnModelCreating.
    /// </summary>
    public DbSet<ExperienceCategory> ExperienceCategories => Set<ExperienceCategory>();
    public DbSet<ConversationCache> ConversationCaches => Set<ConversationCache>();
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<ToolDefinitionEntity> ToolDefinitions => Set<ToolDefinitionEntity>();
    public DbSet<AgentThread> AgentThreads => Set<AgentThread>();
    public DbSet<ValraVan.Domain.Aggregates.Experience> Experiences => Set<ValraVan.Domain.Aggregates.Experience>();

    /// <summary>
    /// Heavy cold half of the <see cref="ValraVan.Domain.Aggregates.Experience"/> vessel (OD-174).
    /// One <c>experience_pso</c> row per recalled individual; the hot columns live on
    /// <see cref="Experiences"/>.
    /// </summary>
    public DbSet<ExperiencePsoEntity> ExperiencePso => Set<ExperiencePsoEntity>();

    /// <summary>
    /// Durable sync cursors — one row per LWW sync peer.
    /// Survives service restarts so incremental pulls resume from the correct offset.
    /// </summary>
    public DbSet<SyncCursorEntity> SyncCursors => Set<SyncCursorEntity>();

    /// <summary>
    /// Tenant aliases — alternate identities resolving to a canonical TenantId.
    /// </summary>
    public DbSet<TenantAliasEntity> TenantAliases => Set<TenantAliasEntity>();

    /// <summary>
    /// Cross-instance federation contracts.
    /// </summary>
    public DbSet<FederationContractEntity> FederationContracts => Set<FederationContractEntity>();

    /// <summary>
    /// Work-unit version ledgers (OD-92) — one row per (tenant, work unit, branching line).
    /// </summary>
    public DbSet<ValraVan.Domain.Aggregates.VersionLedger> VersionLedgers => Set<ValraVan.Domain.Aggregates.VersionLedger>();

    /// <summary>
    /// Version bump log (OD-92) — one row per original trigger / manual bump / merge claim.
    /// </summary>
    public DbSet<VersionBumpLogEntity> VersionBumpLog => Set<VersionBumpLogEntity>();

    /// <summary>
    /// QUA-1225 — operator-managed Content → Version rule set (OD-92 §4).
    /// </summary>
    public DbSet<VersionRuleEntity> VersionRules => Set<VersionRuleEntity>();

    /// <summary>
    /// QUA-1244 — operator-authored partially-stageless version policy (OD-90 §9.4 R8).
    /// Persisted as opaque <c>policy_json</c>.
    /// </summary>
    public DbSet<VersionPolicyEntity> VersionPolicies => Set<VersionPolicyEntity>();

    /// <summary>
    /// QUA-1252 — heartbeat maintenance skill settings singleton (R11 §12.3).
    /// Persisted as opaque <c>settings_json</c>.
    /// </summary>
    public DbSet<HeartbeatTriageSettingsEntity> HeartbeatTriageSettings => Set<HeartbeatTriageSettingsEntity>();

    /// <summary>
    /// QUA-1315 — tenant-scoped inbox lifecycle-scheme versions (OD-148 §4.4).
    /// </summary>
    public DbSet<LifecycleSchemeVersionEntity> LifecycleSchemeVersions => Set<LifecycleSchemeVersionEntity>();

    /// <summary>
    /// QUA-1315 — convergent inbox lifecycle projection (OD-148 §3.3).
    /// </summary>
    public DbSet<InboxLifecycleStatusEntity> InboxLifecycleStatuses => Set<InboxLifecycleStatusEntity>();

    /// <summary>
    /// ValidationRuleVersionEntity has no configuration block in OnModelCreating, so its key and
    /// columns follow EF Core conventions, and its table is named after this property,
    /// ValidationRuleVersions.
    /// </summary>
    public DbSet<ValidationRuleVersionEntity> ValidationRuleVersions => Set<ValidationRuleVersionEntity>();

    /// <summary>
    /// QUA-1236 — pinned peer identities (OD-100 §5.4).
    /// </summary>
    public DbSet<FederationPeerEntity> FederationPeers => Set<FederationPeerEntity>();

    /// <summary>User language preferences (OD-128).</summary>
    public DbSet<UserLanguageEntity> UserLanguages => Set<UserLanguageEntity>();

    /// <summary>Tenant default language preferences (OD-128).</summary>
    public DbSet<TenantLanguageEntity> TenantLanguages => Set<TenantLanguageEntity>();

    /// <summary>
    /// Describes the schema only and touches no data. Blocks that depend on the provider compare
    /// Database.ProviderName against exact provider names, so the model for PostgreSQL and the one
    /// for SQLite can differ in defaults, in which columns are database-generated and in function
    /// translations.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs before any entity block, so the explicit settings below are applied
        // on top of whatever it sets up.
        base.OnModelCreating(modelBuilder);

        // Register the InboxJson.Text translation for the active provider — see the method.
        MapInboxJson(modelBuilder);

        // Configure EventEnvelope entity
        modelBuilder.Entity<EventEnvelopeEntity>(entity =>
        {
            // Unlike most tables further down, the event table keeps EF's default column names.
            // TenantId is the one column whose name is set explicitly, and it keeps the same name.
            entity.ToTable("Events");

            entity.HasKey(e => e.Id);

            // The key is a string of at most 50 characters. No value generation is configured for
            // it, so the writer supplies each event id before saving.
            entity.Property(e => e.Id)
                .HasMaxLength(50);

            entity.Property(e => e.AggregateId)
                .HasMaxLength(128)
                .IsRequired();

            entity.Property(e => e.AggregateType)
                .HasMaxLength(200)
                .IsRequired();

            entity.Property(e => e.EventType)
                .HasMaxLength(200)
                .IsRequired();

            // SchemaVersion has a database default of 1. EF treats the CLR default as unset, so an
            // event saved with SchemaVersion 0 leaves the column out of the insert and the row is
            // stored with 1.
            entity.Property(e => e.SchemaVersion)
                .HasDefaultValue(1);

            entity.Property(e => e.EventData)
                .IsRequired();

            // Indexes for efficient querying
            entity.HasIndex(e => e.AggregateId);
            // Two events of one aggregate cannot share a version number. If a writer appends
            // version 5 after another writer has already stored version 5 for the same aggregate,
            // the second insert fails on this index.
            entity.HasIndex(e => new { e.AggregateId, e.AggregateVersion }).IsUnique();
            entity.HasIndex(e => e.EventType);
            entity.HasIndex(e => e.StoredAt);
            // Sequence is unique across the whole table, not per aggregate, so it gives one total
            // order over every stored event.
            entity.HasIndex(e => e.Sequence).IsUnique();

            // Transition-ID columns (OD-50 FR-1.2). CommitId is PG-only (no SQLite equivalent).
            if (Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
            {
                // The default takes the id of the inserting transaction and casts it through text
                // to bigint, so all events saved in one transaction share a CommitId.
                // ValueGeneratedOnAdd makes EF leave the column out of the insert and read the
                // generated value back.
                entity.Property(e => e.CommitId)
                    .ValueGeneratedOnAdd()
                    .HasDefaultValueSql("pg_current_xact_id()::text::bigint");
            }
            // This index is declared for every provider, but only PostgreSQL fills CommitId by
            // default. On SQLite the column holds whatever the entity carries. The pair orders
            // events by commit first and then by sequence within a commit.
            entity.HasIndex(e => new { e.CommitId, e.Sequence });
            entity.HasIndex(e => e.TenantId);
            // TenantId is capped at 128 characters, the same limit most of the other tenant
            // columns in this model use.
            entity.Property(e => e.TenantId).HasColumnName("TenantId").HasMaxLength(128);
        });

        // DispatchOutbox — framework-owned transactional-send table (OD-80 FR-8).
        modelBuilder.ApplyConfiguration(new OutboxEntityConfiguration());
        // Federation peers are keyed by their fingerprint, at most 128 characters. A second insert
        // with a fingerprint that is already stored is rejected by the key instead of adding
        // another row for the same peer.
        modelBuilder.Entity<FederationPeerEntity>(entity =>
        {
            entity.ToTable("federation_peers");

            entity.HasKey(e => e.Fingerprint);

            entity.Property(e => e.Fingerprint).HasMaxLength(128);
            // The identity document and the signature public key are both required and have no
            // length cap. The label and the revocation reason are optional and bounded at 200 and
            // 500 characters.
            entity.Property(e => e.IdentityDocument).IsRequired();
            entity.Property(e => e.SignaturePublicKey).IsRequired();
            entity.Property(e => e.Label).HasMaxLength(200);
            entity.Property(e => e.RevokedReason).HasMaxLength(500);

            // The index on the trust flag splits peers into trusted and not trusted, which serves
            // listing one group without scanning the table.
            entity.HasIndex(e => e.IsTrusted);
        });

        // DispatchInbox — framework-owned processed-id ledger (OD-80 FR-9).
        modelBuilder.ApplyConfiguration(new InboxEntityConfiguration());
        // Configure DeadLetterMessage entity (OD-53 FR-3)
        modelBuilder.Entity<DeadLetterMessageEntity>(entity =>
        {
            // Dead letters keep PascalCase table and column names like the event table, and use a
            // writer-supplied string key of at most 50 characters.
            entity.ToTable("DeadLetterMessages");

            entity.HasKey(e => e.Id);

            entity.Property(e => e.Id)
                .HasMaxLength(50);

            // OriginalMessageId ties a dead letter back to the message that failed. It is required
            // and indexed below, so a failed message can be found by its original id.
            entity.Property(e => e.OriginalMessageId)
                .HasMaxLength(50)
                .IsRequired();

            entity.Property(e => e.MessageType)
                .HasMaxLength(200)
                .IsRequired();

            entity.Property(e => e.MessageData)
                .IsRequired();

            // The last error text and the resolution notes are each bounded at 2000 characters.
            // The correlation id, which is optional, is capped at 100.
            entity.Property(e => e.LastError)
                .HasMaxLength(2000);

            entity.Property(e => e.ResolutionNotes)
                .HasMaxLength(2000);

            entity.Property(e => e.CorrelationId)
                .HasMaxLength(100);

            // These three enums are stored by member name, capped at 20, 30 and 20 characters.
            // Renaming an enum member leaves existing rows holding the old name, which then no
            // longer converts back to the enum.
            entity.Property(e => e.Source)
                .HasConversion<string>()
                .HasMaxLength(20);

            entity.Property(e => e.Reason)
                .HasConversion<string>()
                .HasMaxLength(30);

            entity.Property(e => e.Resolution)
                .HasConversion<string>()
                .HasMaxLength(20);

            // Indexes for efficient querying
            entity.HasIndex(e => e.Resolution);
            entity.HasIndex(e => e.Reason);
            // This index lets a query filter on resolution and then range or order by the time the
            // message was dead-lettered, for example every unresolved message, oldest first.
            entity.HasIndex(e => new { e.Resolution, e.DeadLetteredAt });
            entity.HasIndex(e => e.MessageType);
            entity.HasIndex(e => e.OriginalMessageId);
        });

        // Configure InboxItem entity (OD-79 QUA-1155)
        modelBuilder.Entity<InboxItemEntity>(entity =>
        {
            // Inbox columns use explicit snake_case names. The raw SQL filters on the indexes
            // below refer to these names and to the literal statuses 'pending' and 'acknowledged',
            // so renaming a column or a status value means updating those filter strings as well.
            entity.ToTable("inbox_items");

            entity.HasKey(e => e.Id);
            entity.Property(e => e.Id).HasColumnName("id");

            // Tenant and user are both required and capped at 128 characters. Together they lead
            // the index used by the pending-section read further down.
            entity.Property(e => e.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(e => e.UserId).HasColumnName("user_id").HasMaxLength(128).IsRequired();
            entity.Property(e => e.Source).HasColumnName("source").HasMaxLength(64).IsRequired();
            entity.Property(e => e.SourceId).HasColumnName("source_id").HasMaxLength(512);
            entity.Property(e => e.CorrelationId).HasColumnName("correlation_id").HasMaxLength(128);

            entity.Property(e => e.ContentType).HasColumnName("content_type").HasMaxLength(64).IsRequired();
            entity.Property(e => e.Title).HasColumnName("title").HasMaxLength(500).IsRequired();
            entity.Property(e => e.Summary).HasColumnName("summary").HasMaxLength(2000);
            // The content body is a required jsonb document. The operation parameters below use
            // the same column type but may be null.
            entity.Property(e => e.ContentJson).HasColumnName("content_json").HasColumnType("jsonb").IsRequired();
            // QUA-1175 NFR-5 read model + QUA-1176 presenter version.
            entity.Property(e => e.PresentedJson).HasColumnName("presented_json");
            // The presenter version defaults to 0 in the database, which is also the CLR default,
            // so a new row starts at 0 whether or not the writer sets it.
            entity.Property(e => e.PresenterVersion).HasColumnName("presenter_version").HasDefaultValue(0);
            // The review window reads (ContentType, PresenterVersion).
            entity.HasIndex(e => new { e.ContentType, e.PresenterVersion })
                .HasDatabaseName("ix_inbox_presenter_version");

            // Priority defaults to 'medium' and Status to 'pending'. A null string counts as unset
            // on insert, so an item saved with Status null is stored as 'pending'.
            entity.Property(e => e.Priority).HasColumnName("priority").HasMaxLength(16).HasDefaultValue("medium");
            entity.Property(e => e.Category).HasColumnName("category").HasMaxLength(128);
            entity.Property(e => e.SuggestedAction).HasColumnName("suggested_action").HasMaxLength(64);
            entity.Property(e => e.SuggestedOperation).HasColumnName("suggested_operation").HasMaxLength(128);
            entity.Property(e => e.OperationParametersJson).HasColumnName("operation_parameters").HasColumnType("jsonb");
            entity.Property(e => e.Tags).HasColumnName("tags");
            entity.Property(e => e.CanonicalTags).HasColumnName("canonical_tags").IsRequired();
            // CanonicalTags and ApproverTargets are required while Tags is not, so every item
            // carries both lists, which may be empty, even when it has no free tags.
            entity.Property(e => e.ApproverTargets).HasColumnName("approver_targets").IsRequired();

            entity.Property(e => e.Status).HasColumnName("status").HasMaxLength(32).HasDefaultValue("pending");
            entity.Property(e => e.EscalationLevel).HasColumnName("escalation_level").HasDefaultValue(0);
            // The escalation TTL defaults to 7200 seconds, which is two hours, and the escalation
            // level defaults to 0. A TTL of 0 on insert counts as unset, so it is stored as 7200.
            entity.Property(e => e.EscalationTtlSec).HasColumnName("escalation_ttl_sec").HasDefaultValue(7200);
            entity.Property(e => e.ExpiresAt).HasColumnName("expires_at");
            // Deduplication (OD-80-R1 §H.3). SourceId is the caller's idempotency key; occurrence_count
            // is incremented on re-ingest under the same (TenantId, Source, SourceId) so a retried
            // envelope produces exactly one item.
            entity.Property(e => e.OccurrenceCount).HasColumnName("occurrence_count").HasDefaultValue(1);
            entity.Property(e => e.SecurityFlags).HasColumnName("security_flags");
            entity.Property(e => e.ResolvedAt).HasColumnName("resolved_at");
            entity.Property(e => e.ResolvedBy).HasColumnName("resolved_by").HasMaxLength(128);
            entity.Property(e => e.ResolutionNote).HasColumnName("resolution_note").HasMaxLength(2000);
            entity.Property(e => e.AckedBy).HasColumnName("acked_by").HasMaxLength(128);
            entity.Property(e => e.AckedAt).HasColumnName("acked_at");
            entity.Property(e => e.DeferredUntil).HasColumnName("deferred_until");
            entity.Property(e => e.DeferredBy).HasColumnName("deferred_by").HasMaxLength(128);
            // OD-114 §5.4 audit half.
            entity.Property(e => e.Resolution).HasColumnName("resolution").HasMaxLength(32);
            entity.Property(e => e.ResolutionNotes).HasColumnName("resolution_notes").HasMaxLength(2000);
            entity.Property(e => e.ReopenedBy).HasColumnName("reopened_by").HasMaxLength(128);
            entity.Property(e => e.ReopenReason).HasColumnName("reopen_reason").HasMaxLength(2000);
            // OD-148 structural version binder + replay cursor.
            entity.Property(e => e.LifecycleSequence).HasColumnName("lifecycle_sequence").HasDefaultValue(0L);
            // Remote freshness signals.
            entity.Property(e => e.RemoteUpdatedAt).HasColumnName("remote_updated_at");
            // The remote version is an opaque string of up to 256 characters, kept beside the
            // remote timestamp and the time of the last reconcile. None of the three has a
            // default.
            entity.Property(e => e.RemoteVersion).HasColumnName("remote_version").HasMaxLength(256);
            entity.Property(e => e.LastReconciledAt).HasColumnName("last_reconciled_at");
            entity.Property(e => e.ExperienceId).HasColumnName("experience_id");
            entity.Property(e => e.RelatedItemIds).HasColumnName("related_item_ids");

            // OD-79-R1 §D.1 — EventNarrative tree fields.
            entity.Property(e => e.ParentItemId).HasColumnName("parent_item_id");
            entity.Property(e => e.AggregateKey).HasColumnName("aggregate_key").HasMaxLength(256);
            entity.Property(e => e.UnitOfWork).HasColumnName("unit_of_work").HasMaxLength(256);
            entity.Property(e => e.SourceUrl).HasColumnName("source_url").HasMaxLength(2048);
            entity.Property(e => e.WorkflowInstanceId).HasColumnName("workflow_instance_id");
            entity.Property(e => e.WorkflowStepInstanceId).HasColumnName("workflow_step_instance_id");

            // NOW() is the database's clock, not the application's. It is written only when the
            // insert omits the column. SQLite has no NOW(); its migrations use CURRENT_TIMESTAMP.
            string now = Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite" ? "CURRENT_TIMESTAMP" : "NOW()";
            // A CreatedAt or UpdatedAt left at its default value is left out of the insert, so the
            // database fills it from its own clock. The column default applies only to inserts, so
            // an update changes UpdatedAt only when the code sets it.
            entity.Property(e => e.CreatedAt).HasColumnName("created_at")
                .HasDefaultValueSql(now);
            entity.Property(e => e.UpdatedAt).HasColumnName("updated_at")
                .HasDefaultValueSql(now);

            // OD-86 §3.2 R2 — review-window read indexes: `(tenant_id, user_id, status, priority, created_at)`
            // serves the pending-section read.
            entity.HasIndex(e => new { e.TenantId, e.UserId, e.Status, e.Priority, e.CreatedAt })
                .HasDatabaseName("ix_inbox_active");
            // This index lists the children of one parent in creation order. Its filter keeps
            // roots, whose parent is null, out of the index.
            entity.HasIndex(e => new { e.ParentItemId, e.CreatedAt })
                .HasDatabaseName("ix_inbox_children")
                .HasFilter("parent_item_id IS NOT NULL");
            // OD-148 §8.4: root-scoped upsert target for aggregate_key debounce (roots only).
            entity.HasIndex(e => new { e.TenantId, e.AggregateKey })
                .HasDatabaseName("ix_inbox_aggregate")
                .IsUnique()
                .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");
            // Lookups by work unit within a tenant skip items that have no unit. Unlike the
            // aggregate index, this one is not unique, so several items can share a unit of work.
            entity.HasIndex(e => new { e.TenantId, e.UnitOfWork })
                .HasDatabaseName("ix_inbox_unit_of_work")
                .HasFilter("unit_of_work IS NOT NULL");
            // Phase B (OD-80-R1 §H.3): idempotency index. Partial — `SourceId` is nullable.
            // Unique, so existing duplicates under one (TenantId, Source, SourceId) must be
            // deleted before the index can be built.
            entity.HasIndex(e => new { e.TenantId, e.Source, e.SourceId })
                .HasDatabaseName("ix_inbox_dedup")
                .IsUnique()
                .HasFilter("source_id IS NOT NULL");

            // Escalation sweep index — touched only when items have an ExpiresAt.
            entity.HasIndex(e => e.ExpiresAt)
                .HasDatabaseName("ix_inbox_escalation")
                .HasFilter("status IN ('pending', 'acknowledged')");
        });

        // Configure FocusSnapshot entity.
        modelBuilder.Entity<FocusSnapshotEntity>(entity =>
        {
            // Snapshots can form chains through their parent column. The three indexes at the end
            // of this block serve lookups by focus, newest-first by commit time, and walking a
            // chain by parent.
            entity.ToTable("focus_snapshots");

            // The snapshot id is a string of at most 36 characters that the writer supplies; the
            // database generates no key.
            entity.HasKey(e => e.SnapshotId);

            entity.Property(e => e.SnapshotId)
                .HasColumnName("snapshot_id")
                .HasMaxLength(36);

            entity.Property(e => e.FocusKey)
                .HasColumnName("focus_key")
                .IsRequired();

            entity.Property(e => e.CommittedAt)
                .HasColumnName("committed_at")
                .IsRequired();

            entity.Property(e => e.CommittedBy)
                .HasColumnName("committed_by")
                .IsRequired();

            entity.Property(e => e.Summary)
                .HasColumnName("summary");

            // The parent column is named parent_snapshot rather than parent_snapshot_id. It is not
            // required, so a snapshot may have no parent.
            entity.Property(e => e.ParentSnapshotId)
                .HasColumnName("parent_snapshot");

            // The focus data, memories and audit log are required jsonb documents, while tasks and
            // metadata further down may be null.
            entity.Property(e => e.FocusDataJson)
                .HasColumnName("focus_data")
                .HasColumnType("jsonb")
                .IsRequired();

            entity.Property(e => e.MemoriesJson)
                .HasColumnName("memories")
                .HasColumnType("jsonb")
                .IsRequired();

            // ExperienceIds has no column type set, so its storage type follows the provider's
            // mapping for the property's CLR type.
            entity.Property(e => e.ExperienceIds)
                .HasColumnName("experience_ids")
                .IsRequired();

            entity.Property(e => e.AuditLogJson)
                .HasColumnName("audit_log")
                .HasColumnType("jsonb")
                .IsRequired();

            entity.Property(e => e.TasksJson)
                .HasColumnName("tasks")
                .HasColumnType("jsonb");

            entity.Property(e => e.MetadataJson)
                .HasColumnName("metadata")
                .HasColumnType("jsonb");

            // Read-path indexes used by GetMostRecentAsync / ListByFocusAsync /
            // ListChainAsync.
            entity.HasIndex(e => e.FocusKey)
                .HasDatabaseName("idx_focus_snapshots_key");
            // The descending order matches reads that take the most recent commit first. The index
            // name is fixed in the database, so renaming it here changes the schema.
            entity.HasIndex(e => e.CommittedAt)
                .HasDatabaseName("idx_focus_snapshots_committed")
                .IsDescending();
            entity.HasIndex(e => e.ParentSnapshotId)
                .HasDatabaseName("idx_focus_snapshots_chain");
        });

        // Configure FocusAttachment entity (sidecar context attachments).
        modelBuilder.Entity<FocusAttachmentEntity>(entity =>
        {
            entity.ToTable("focus_attachments");

            // The composite key allows one attachment per name within a focus and tenant. Saving a
            // second attachment with the same three values collides with the first.
            entity.HasKey(e => new { e.TenantId, e.FocusKey, e.Name });

            // The tenant id here is capped at 64 characters, not 128 as in the inbox and most
            // other tables. A longer tenant id fits there but not here.
            entity.Property(e => e.TenantId)
                .HasColumnName("tenant_id")
                .HasMaxLength(64)
                .IsRequired();
            entity.Property(e => e.FocusKey)
                .HasColumnName("focus_key")
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(e => e.Name)
                .HasColumnName("name")
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(e => e.ContentType)
                .HasColumnName("content_type")
                .HasMaxLength(128)
                .IsRequired();
            // Content is required and unbounded. SizeBytes below is a separate column that the
            // mapping does not derive from Content.
            entity.Property(e => e.Content)
                .HasColumnName("content")
                .IsRequired();
            entity.Property(e => e.SizeBytes)
                .HasColumnName("size_bytes");
            entity.Property(e => e.CreatedBy)
                .HasColumnName("created_by")
                .HasMaxLength(128);
            // Attachment timestamps have no database default, unlike the inbox timestamps, so they
            // are stored exactly as the entity holds them.
            entity.Property(e => e.CreatedAtUtc)
                .HasColumnName("created_at_utc");
            entity.Property(e => e.UpdatedAtUtc)
                .HasColumnName("updated_at_utc");

            // This index serves listing every attachment of one focus. The same two columns also
            // lead the primary key.
            entity.HasIndex(e => new { e.TenantId, e.FocusKey })
                .HasDatabaseName("idx_focus_attachments_focus");
        });

        // Registrations are keyed by SourceId, so each source has at most one registration. The
        // tenant index below serves listing a tenant's registrations.
        modelBuilder.Entity<WebhookRegistration>(e =>
        {
            e.ToTable("WebhookRegistrations");
            e.HasKey(r => r.SourceId);
            e.Property(r => r.SourceId).HasMaxLength(128);
            e.Property(r => r.DisplayName).HasMaxLength(256);
            e.Property(r => r.PluginKey).HasMaxLength(128);
            e.Property(r => r.TenantId).HasMaxLength(128);
            // The secret and the API key are plain string columns of up to 512 characters, and the
            // header-name columns are capped at 128.
            e.Property(r => r.Secret).HasMaxLength(512);
            e.Property(r => r.Algorithm).HasMaxLength(32);
            e.Property(r => r.SignatureHeader).HasMaxLength(128);
            e.Property(r => r.TimestampHeader).HasMaxLength(128);
            e.Property(r => r.ApiKey).HasMaxLength(512);
            e.Property(r => r.ApiKeyHeader).HasMaxLength(128);
            e.Property(r => r.DeliveryIdHeader).HasMaxLength(128);
            // The IP range array is stored as one JSON text value: null stays null, an empty array
            // becomes [], and {"a","b"} becomes ["a","b"]. The explicit null options are needed
            // because an expression tree cannot use optional arguments, and null selects the
            // serializer's default settings.
            e.Property(r => r.AllowedIpRanges).HasConversion(
                v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<string[]>(v, (System.Text.Json.JsonSerializerOptions?)null));
            e.HasIndex(r => r.TenantId);
        });

        // Configure InboxRule entity (OD-80-R1 §H.3)
        modelBuilder.Entity<InboxRuleEntity>(entity =>
        {
            entity.ToTable("inbox_rules");

            entity.HasKey(e => e.Id);

            // Both rule indexes start with the tenant: one serves picking a tenant's enabled
            // rules, the other ordering a tenant's rules by priority.
            entity.HasIndex(e => new { e.TenantId, e.Enabled });
            entity.HasIndex(e => new { e.TenantId, e.Priority });

            // Database-side defaults for the string columns; values set only in the
            // class initializer are not reflected into the model.
            entity.Property(e => e.RuleType).HasDefaultValue("Correlation");
            // A row inserted without an approver list gets the empty JSON array, so the column
            // still holds valid JSON.
            entity.Property(e => e.ApproverTargetsJson).HasDefaultValue("[]");
        });

        // Configure EventTypeOverride entity (OD-80-R1 §H.3)
        modelBuilder.Entity<EventTypeOverrideEntity>(entity =>
        {
            entity.ToTable("inbox_event_type_overrides");

            entity.HasKey(e => e.Id);

            // Each tenant has at most one override per content type; inserting a second one fails
            // on this unique index.
            entity.HasIndex(e => new { e.TenantId, e.ContentType }).IsUnique();
        });

        modelBuilder.Entity<UserLanguageEntity>(entity =>
        {
            entity.ToTable("user_languages");
            entity.HasKey(e => e.Id);
            // Each user has at most one language preference within a tenant.
            entity.HasIndex(e => new { e.TenantId, e.UserId }).IsUnique();
        });

        modelBuilder.Entity<TenantLanguageEntity>(entity =>
        {
            entity.ToTable("tenant_languages");
            entity.HasKey(e => e.Id);
            // Each tenant has at most one default language.
            entity.HasIndex(e => e.TenantId).IsUnique();
        });

        // ── QUA-1315 — OD-148 lifecycle foundation ──
        modelBuilder.Entity<LifecycleSchemeVersionEntity>(entity =>
        {
            // Only the table name is set here; the key and columns follow EF Core conventions.
            entity.ToTable("lifecycle_scheme_versions");
        });
        modelBuilder.Entity<InboxLifecycleStatusEntity>(entity =>
        {
            entity.ToTable("inbox_lifecycle_status");
            // The key allows one lifecycle status row per entity, per adapter, per tenant, so a
            // later status for the same triple replaces the row instead of adding one.
            entity.HasKey(x => new { x.TenantId, x.AdapterKey, x.EntityId });
        });

        modelBuilder.Entity<InboxActivityEntity>(entity =>
        {
            entity.ToTable("inbox_activity");
            entity.HasKey(a => a.Id);
            entity.Property(a => a.Id).HasColumnName("id");
            entity.Property(a => a.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            // An activity row is tied to its item both by the item id and by the aggregate key,
            // and both are required.
            entity.Property(a => a.AggregateId).HasColumnName("aggregate_id").IsRequired();
            entity.Property(a => a.AggregateKey).HasColumnName("aggregate_key").HasMaxLength(256).IsRequired();
            entity.Property(a => a.Source).HasColumnName("source").HasMaxLength(64).IsRequired();
            entity.Property(a => a.Action).HasColumnName("action").HasMaxLength(64).IsRequired();
            entity.Property(a => a.Actor).HasColumnName("actor").HasMaxLength(256).IsRequired();
            entity.Property(a => a.ActorUserId).HasColumnName("actor_user_id").HasMaxLength(128);
            entity.Property(a => a.At).HasColumnName("at").IsRequired();
            // The activity records a lifecycle sequence in a column with the same name as the
            // inbox item's lifecycle_sequence column.
            entity.Property(a => a.LifecycleSequence).HasColumnName("lifecycle_sequence").IsRequired();
            // Details are a required jsonb document, stored in a column named details rather than
            // details_json.
            entity.Property(a => a.DetailsJson).HasColumnName("details").HasColumnType("jsonb").IsRequired();

            // The timeline index runs from tenant to aggregate to time, so one item's activity
            // reads in time order. The second index finds activity by aggregate key.
            entity.HasIndex(a => new { a.TenantId, a.AggregateId, a.At }).HasDatabaseName("ix_inbox_activity_timeline");
            entity.HasIndex(a => new { a.TenantId, a.AggregateKey }).HasDatabaseName("ix_inbox_activity_key");
        });

        modelBuilder.Entity<SilentEventEntity>(entity =>
        {
            entity.ToTable("silent_events");
            entity.HasKey(s => s.Id);
            entity.Property(s => s.Id).HasColumnName("id");
            // The tenant id is capped at 64 characters here, as in the attachment table.
            entity.Property(s => s.TenantId).HasColumnName("tenant_id").HasMaxLength(64).IsRequired();
            entity.Property(s => s.Source).HasColumnName("source").HasMaxLength(64).IsRequired();
            entity.Property(s => s.EventType).HasColumnName("event_type").HasMaxLength(128).IsRequired();
            entity.Property(s => s.Summary).HasColumnName("summary").HasMaxLength(1024);
            entity.Property(s => s.Urgency).HasColumnName("urgency").HasMaxLength(32);
            entity.Property(s => s.Category).HasColumnName("category").HasMaxLength(128);
            entity.Property(s => s.Reason).HasColumnName("reason").HasMaxLength(1024);
            entity.Property(s => s.ClassifiedAt).HasColumnName("classified_at").IsRequired();

            // The first index orders all silent events by classification time across every tenant;
            // the second narrows to one tenant and source before ordering by time.
            entity.HasIndex(s => s.ClassifiedAt).HasDatabaseName("ix_silent_events_classified_at");
            entity.HasIndex(s => new { s.TenantId, s.Source, s.ClassifiedAt }).HasDatabaseName("ix_silent_events_tenant_source_time");
        });

        modelBuilder.Entity<AuditEventEntity>(entity =>
        {
            entity.ToTable("audit_events");

            entity.HasKey(a => a.Id);

            // The audit id is a required string of at most 32 characters. No generation is
            // configured, so the writer supplies it.
            entity.Property(a => a.Id).HasColumnName("id").HasMaxLength(32).IsRequired();
            entity.Property(a => a.Timestamp).HasColumnName("timestamp").IsRequired();
            entity.Property(a => a.Action).HasColumnName("action").HasMaxLength(64).IsRequired();
            entity.Property(a => a.Outcome).HasColumnName("outcome").HasMaxLength(32).IsRequired();
            entity.Property(a => a.ActorId).HasColumnName("actor_id").HasMaxLength(256).IsRequired();
            entity.Property(a => a.ActorType).HasColumnName("actor_type").HasMaxLength(32).IsRequired();
            entity.Property(a => a.TenantId).HasColumnName("tenant_id").HasMaxLength(128);
            entity.Property(a => a.SessionId).HasColumnName("session_id").HasMaxLength(128);
            entity.Property(a => a.ResourceType).HasColumnName("resource_type").HasMaxLength(128).IsRequired();
            entity.Property(a => a.ResourceId).HasColumnName("resource_id").HasMaxLength(512);
            entity.Property(a => a.Source).HasColumnName("source").HasMaxLength(256);
            entity.Property(a => a.Operation).HasColumnName("operation").HasMaxLength(256);
            entity.Property(a => a.IpAddress).HasColumnName("ip_address").HasMaxLength(64);
            entity.Property(a => a.UserAgent).HasColumnName("user_agent").HasMaxLength(512);
            entity.Property(a => a.DurationMs).HasColumnName("duration_ms");
            // The error message and the description have no length cap, unlike most other audit
            // text columns.
            entity.Property(a => a.ErrorMessage).HasColumnName("error_message");
            entity.Property(a => a.MetadataJson)
                .HasColumnName("metadata_json")
                .HasColumnType("jsonb");
            entity.Property(a => a.Description).HasColumnName("description");

            // Each of the three indexes ends in the timestamp, so audit events can be read in time
            // order for one tenant, one actor or one action.
            entity.HasIndex(a => new { a.TenantId, a.Timestamp }).HasDatabaseName("ix_audit_events_tenant_time");
            entity.HasIndex(a => new { a.ActorId, a.Timestamp }).HasDatabaseName("ix_audit_events_actor_time");
            entity.HasIndex(a => new { a.Action, a.Timestamp }).HasDatabaseName("ix_audit_events_action_time");
        });

        modelBuilder.Entity<ConsentRuleEventEntity>(entity =>
        {
            entity.ToTable("consent_rule_events");

            entity.HasKey(c => c.Id);

            // The consent event id is a required string of at most 32 characters, the same shape
            // as the audit event id.
            entity.Property(c => c.Id).HasColumnName("id").HasMaxLength(32).IsRequired();
            entity.Property(c => c.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(c => c.EventType).HasColumnName("event_type").HasMaxLength(32).IsRequired();
            entity.Property(c => c.Actor).HasColumnName("actor").HasMaxLength(256).IsRequired();
            entity.Property(c => c.Surface).HasColumnName("surface").HasMaxLength(64).IsRequired();
            entity.Property(c => c.OccurredAt).HasColumnName("occurred_at").IsRequired();
            entity.Property(c => c.PluginName).HasColumnName("plugin_name").HasMaxLength(256);
            entity.Property(c => c.Capability).HasColumnName("capability").HasMaxLength(512);
            entity.Property(c => c.Operation).HasColumnName("operation").HasMaxLength(64);
            entity.Property(c => c.OperationString).HasColumnName("operation_string").HasMaxLength(512);
            entity.Property(c => c.Level).HasColumnName("level").HasMaxLength(32);
            entity.Property(c => c.Source).HasColumnName("source").HasMaxLength(32);
            entity.Property(c => c.ExpiresAt).HasColumnName("expires_at");
            // The rule body is optional jsonb, so an event may carry no serialized rule.
            entity.Property(c => c.RuleJson)
                .HasColumnName("rule_json")
                .HasColumnType("jsonb");

            // These indexes read consent events in time order, by tenant or by actor.
            entity.HasIndex(c => new { c.TenantId, c.OccurredAt }).HasDatabaseName("ix_consent_rule_events_tenant_time");
            entity.HasIndex(c => new { c.Actor, c.OccurredAt }).HasDatabaseName("ix_consent_rule_events_actor_time");
        });

        // OD-114 §3.1: the persisted workflow-definition catalogue.
        modelBuilder.Entity<SagaDefinitionEntity>(entity =>
        {
            entity.ToTable("saga_definitions");
            // With the key (tenant, saga, version), registering the same version of a saga a
            // second time fails at insert.
            entity.HasKey(d => new { d.TenantId, d.SagaId, d.Version });

            entity.Property(d => d.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(d => d.SagaId).HasColumnName("saga_id").HasMaxLength(128).IsRequired();
            entity.Property(d => d.Version).HasColumnName("version").IsRequired();
            entity.Property(d => d.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            entity.Property(d => d.Description).HasColumnName("description");
            // The definition itself is a required jsonb document. The name and the active flag are
            // kept in their own columns beside it.
            entity.Property(d => d.Json).HasColumnName("json").HasColumnType("jsonb").IsRequired();
            entity.Property(d => d.IsActive).HasColumnName("is_active").IsRequired();
            entity.Property(d => d.CreatedAtUtc).HasColumnName("created_at_utc").IsRequired();

            // This index lists one tenant's definitions.
            entity.HasIndex(d => d.TenantId).HasDatabaseName("ix_saga_definitions_tenant");
        });

        modelBuilder.Entity<ExperienceCategory>(entity =>
        {
            entity.ToTable("experience_categories");

            entity.HasKey(c => c.Id);

            // Category ids are strings of at most 64 characters. ParentId has the same limit, so a
            // category can point at another category's id.
            entity.Property(c => c.Id).HasColumnName("id").HasMaxLength(64);
            entity.Property(c => c.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            entity.Property(c => c.DisplayName).HasColumnName("display_name").HasMaxLength(256).IsRequired();
            entity.Property(c => c.Description).HasColumnName("description").HasMaxLength(2000).IsRequired();
            entity.Property(c => c.ParentId).HasColumnName("parent_id").HasMaxLength(64);
            entity.Property(c => c.Icon).HasColumnName("icon").HasMaxLength(64);
            entity.Property(c => c.Color).HasColumnName("color").HasMaxLength(16);
            entity.Property(c => c.ExperienceCount).HasColumnName("experience_count");
            entity.Property(c => c.IsActive).HasColumnName("is_active");
            entity.Property(c => c.SortOrder).HasColumnName("sort_order");
            entity.Property(c => c.CreatedAt).HasColumnName("created_at");
            entity.Property(c => c.UpdatedAt).HasColumnName("updated_at");

            // The parent index serves listing the children of a category. The name index is not
            // unique, so two categories may share a name.
            entity.HasIndex(c => c.ParentId).HasDatabaseName("ix_experience_categories_parent");
            entity.HasIndex(c => c.Name).HasDatabaseName("ix_experience_categories_name");
        });

        modelBuilder.Entity<ConversationCache>(entity =>
        {
            entity.ToTable("conversation_caches");
            entity.HasKey(c => c.Id);

            entity.Property(c => c.Id).HasColumnName("id").HasMaxLength(64);
            entity.Property(c => c.ConversationId).HasColumnName("conversation_id").HasMaxLength(256).IsRequired();
            entity.Property(c => c.AgentId).HasColumnName("agent_id").HasMaxLength(256).IsRequired();
            entity.Property(c => c.Key).HasColumnName("key").HasMaxLength(512).IsRequired();
            entity.Property(c => c.Value).HasColumnName("value").IsRequired();
            entity.Property(c => c.DataType).HasColumnName("data_type").HasMaxLength(64).IsRequired();
            entity.Property(c => c.TtlSeconds).HasColumnName("ttl_seconds");
            entity.Property(c => c.ExpiresAt).HasColumnName("expires_at");
            entity.Property(c => c.Priority).HasColumnName("priority");
            // The comparer lets the change tracker notice edits made inside the dictionary;
            // without it only replacing the whole dictionary would be seen as a change.
            entity.Property(c => c.Metadata)
                .HasColumnName("metadata")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    DictionaryToJson.Converter,
                    DictionaryToJson.Comparer);
            entity.Property(c => c.AccessCount).HasColumnName("access_count");
            entity.Property(c => c.LastAccessedAt).HasColumnName("last_accessed_at");
            entity.Property(c => c.CreatedAt).HasColumnName("created_at");
            entity.Property(c => c.UpdatedAt).HasColumnName("updated_at");

            // IsExpired is left out of the table, so it is never read from or written to the
            // database.
            entity.Ignore(c => c.IsExpired);

            // Entries are found by conversation and then by key. The index is not unique, so the
            // same key may appear more than once in one conversation.
            entity.HasIndex(c => new { c.ConversationId, c.Key }).HasDatabaseName("ix_conversation_caches_conv_key");
            // The expiry index serves finding entries by expiry time without scanning the table.
            entity.HasIndex(c => c.ExpiresAt).HasDatabaseName("ix_conversation_caches_expires");
        });

        modelBuilder.Entity<Tenant>(entity =>
        {
            entity.ToTable("tenants");
            entity.HasKey(t => t.Id);

            entity.Property(t => t.Id).HasColumnName("id").HasMaxLength(64);
            // The tenant has both a row id and a business TenantId. Only TenantId is required to
            // be unique, by the index at the end of this block.
            entity.Property(t => t.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(t => t.TenantName).HasColumnName("tenant_name").HasMaxLength(256).IsRequired();
            entity.Property(t => t.IdentityRealm).HasColumnName("identity_realm").HasMaxLength(256).IsRequired();
            entity.Property(t => t.SecretNamespace).HasColumnName("secret_namespace").HasMaxLength(256).IsRequired();
            entity.Property(t => t.DatabaseName).HasColumnName("database_name").HasMaxLength(256).IsRequired();
            entity.Property(t => t.DatabaseRole).HasColumnName("database_role").HasMaxLength(256).IsRequired();
            // The tenant status enum is stored by member name, at most 32 characters.
            entity.Property(t => t.Status).HasColumnName("status").HasConversion<string>().HasMaxLength(32).IsRequired();
            // Settings use the same dictionary converter and comparer as the conversation cache
            // metadata.
            entity.Property(t => t.Settings)
                .HasColumnName("settings")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    DictionaryToJson.Converter,
                    DictionaryToJson.Comparer);
            entity.Property(t => t.CreatedAt).HasColumnName("created_at");
            entity.Property(t => t.UpdatedAt).HasColumnName("updated_at");

            entity.HasIndex(t => t.TenantId).IsUnique().HasDatabaseName("ix_tenants_tenant_id");
        });

        modelBuilder.Entity<ToolDefinitionEntity>(entity =>
        {
            entity.ToTable("tool_definitions");
            entity.HasKey(t => t.Id);

            entity.Property(t => t.Id).HasColumnName("id").HasMaxLength(64);
            entity.Property(t => t.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            entity.Property(t => t.Description).HasColumnName("description").IsRequired();
            // The pipeline is required jsonb, while the input and output schemas may be null.
            entity.Property(t => t.PipelineJson).HasColumnName("pipeline").HasColumnType("jsonb").IsRequired();
            entity.Property(t => t.InputSchemaJson).HasColumnName("input_schema").HasColumnType("jsonb");
            entity.Property(t => t.OutputSchemaJson).HasColumnName("output_schema").HasColumnType("jsonb");
            entity.Property(t => t.Example).HasColumnName("example");
            entity.Property(t => t.Category).HasColumnName("category").HasMaxLength(128).IsRequired();
            entity.Property(t => t.Enabled).HasColumnName("enabled");
            entity.Property(t => t.UsageCount).HasColumnName("usage_count");
            entity.Property(t => t.LastUsedAt).HasColumnName("last_used_at");
            entity.Property(t => t.CreatedAt).HasColumnName("created_at");
            entity.Property(t => t.UpdatedAt).HasColumnName("updated_at");

            // Both indexes start with the enabled flag: one serves lookup by name, the other
            // listing by category ordered by usage count.
            entity.HasIndex(t => new { t.Enabled, t.Name }).HasDatabaseName("ix_tool_definitions_enabled_name");
            entity.HasIndex(t => new { t.Enabled, t.Category, t.UsageCount }).HasDatabaseName("ix_tool_definitions_list");
        });

        modelBuilder.Entity<AgentThread>(entity =>
        {
            entity.ToTable("agent_threads");
            entity.HasKey(t => t.Id);

            entity.Property(t => t.Id).HasColumnName("id").HasMaxLength(64);
            entity.Property(t => t.AgentType).HasColumnName("agent_type").HasMaxLength(128).IsRequired();
            entity.Property(t => t.AgentSessionId).HasColumnName("agent_session_id").HasMaxLength(256).IsRequired();
            entity.Property(t => t.UserId).HasColumnName("user_id").HasMaxLength(128).IsRequired();
            entity.Property(t => t.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(t => t.ProjectPath).HasColumnName("project_path").HasMaxLength(1024).IsRequired();
            entity.Property(t => t.Title).HasColumnName("title").HasMaxLength(512).IsRequired();
            entity.Property(t => t.Status).HasColumnName("status").HasConversion<string>().HasMaxLength(32).IsRequired();
            // JsonColumn.Converter<T>() and Comparer<T>() are generic, so the change list, config
            // and stats each get a converter and comparer for their own type.
            entity.Property(t => t.Changes)
                .HasColumnName("changes")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<List<ThreadChange>>(),
                    JsonColumn.Comparer<List<ThreadChange>>());
            entity.Property(t => t.UpsertCount).HasColumnName("upsert_count");
            entity.Property(t => t.LastActivityAt).HasColumnName("last_activity_at");
            entity.Property(t => t.Summary).HasColumnName("summary");
            entity.Property(t => t.SummarizedAt).HasColumnName("summarized_at");
            entity.Property(t => t.LinkedExperienceIds).HasColumnName("linked_experience_ids");
            entity.Property(t => t.Config)
                .HasColumnName("config")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<ThreadConfig>(),
                    JsonColumn.Comparer<ThreadConfig>());
            entity.Property(t => t.Stats)
                .HasColumnName("stats")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<ThreadStats>(),
                    JsonColumn.Comparer<ThreadStats>());
            // Version and IsDeleted are plain columns; no concurrency token or query filter is
            // configured for them here.
            entity.Property(t => t.Version).HasColumnName("version");
            entity.Property(t => t.IsDeleted).HasColumnName("is_deleted");
            entity.Property(t => t.CreatedAt).HasColumnName("created_at");
            entity.Property(t => t.UpdatedAt).HasColumnName("updated_at");

            // One index reads a session's threads by status; the other reads threads by status
            // ordered by last activity.
            entity.HasIndex(t => new { t.AgentSessionId, t.Status }).HasDatabaseName("ix_agent_threads_session_status");
            entity.HasIndex(t => new { t.Status, t.LastActivityAt }).HasDatabaseName("ix_agent_threads_status_activity");
        });

        modelBuilder.Entity<ValraVan.Domain.Aggregates.Experience>(entity =>
        {
            entity.ToTable("experiences");
            entity.HasKey(x => x.Id);

            entity.Property(x => x.Id).HasColumnName("id").HasMaxLength(64);
            entity.Property(x => x.Category).HasColumnName("category").HasMaxLength(256).IsRequired();
            entity.Property(x => x.Title).HasColumnName("title").HasMaxLength(1024).IsRequired();
            // Description, problem, solution and outcome are required and unbounded, while title
            // is capped at 1024 characters.
            entity.Property(x => x.Description).HasColumnName("description").IsRequired();
            entity.Property(x => x.Problem).HasColumnName("problem").IsRequired();
            entity.Property(x => x.Solution).HasColumnName("solution").IsRequired();
            entity.Property(x => x.Outcome).HasColumnName("outcome").IsRequired();
            entity.Property(x => x.EventNarrative).HasColumnName("event_narrative");
            entity.Property(x => x.EntityKey).HasColumnName("entity_key").HasMaxLength(512);
            entity.Property(x => x.CodeExample).HasColumnName("code_example");
            entity.Property(x => x.Tags).HasColumnName("tags");
            // The context, the attribution and the contributor list are jsonb documents handled by
            // the generic JSON converters.
            entity.Property(x => x.Context)
                .HasColumnName("context")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<ExperienceContext>(),
                    JsonColumn.Comparer<ExperienceContext>());
            entity.Property(x => x.RelatedFiles).HasColumnName("related_files");
            entity.Property(x => x.RelatedTools).HasColumnName("related_tools");
            entity.Property(x => x.RelatedErrors).HasColumnName("related_errors");
            entity.Property(x => x.ConfidenceScore).HasColumnName("confidence_score");
            entity.Property(x => x.UsageCount).HasColumnName("usage_count");
            entity.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            entity.Property(x => x.LastRecalledAt).HasColumnName("last_recalled_at");
            entity.Property(x => x.PositiveFeedbackCount).HasColumnName("positive_feedback_count");
            entity.Property(x => x.NegativeFeedbackCount).HasColumnName("negative_feedback_count");
            // IsEmbedded and EmbeddingId record whether an experience has an embedding and which
            // one.
            entity.Property(x => x.IsEmbedded).HasColumnName("is_embedded");
            entity.Property(x => x.EmbeddingId).HasColumnName("embedding_id").HasMaxLength(128);
            entity.Property(x => x.CreatedBy).HasColumnName("created_by").HasMaxLength(256).IsRequired();
            entity.Property(x => x.ProjectContext).HasColumnName("project_context").HasMaxLength(1024);
            entity.Property(x => x.ParentId).HasColumnName("parent_id").HasMaxLength(64);
            entity.Property(x => x.SupersedesId).HasColumnName("supersedes_id").HasMaxLength(64);
            entity.Property(x => x.AlternativeIds).HasColumnName("alternative_ids");
            entity.Property(x => x.ChildIds).HasColumnName("child_ids");
            entity.Property(x => x.Attribution)
                .HasColumnName("attribution")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<AgentAttribution>(),
                    JsonColumn.Comparer<AgentAttribution>());
            entity.Property(x => x.Contributors)
                .HasColumnName("contributors")
                .HasColumnType("jsonb")
                .HasConversion<string>(
                    JsonColumn.Converter<List<AgentAttribution>>(),
                    JsonColumn.Comparer<List<AgentAttribution>>());
            entity.Property(x => x.Version).HasColumnName("version");
            entity.Property(x => x.IsDeleted).HasColumnName("is_deleted");
            entity.Property(x => x.CreatedAt).HasColumnName("created_at");
            entity.Property(x => x.UpdatedAt).HasColumnName("updated_at");

            entity.HasIndex(x => x.EntityKey).HasDatabaseName("ix_experiences_entity_key");
            entity.HasIndex(x => new { x.Category, x.UpdatedAt })
                .HasDatabaseName("ix_experiences_category_updated");
            entity.HasIndex(x => x.UpdatedAt).HasDatabaseName("ix_experiences_updated");
            // The filter keeps only rows not yet embedded, so this index holds just the
            // experiences still waiting for an embedding.
            entity.HasIndex(x => x.IsEmbedded)
                .HasDatabaseName("ix_experiences_unembedded")
                .HasFilter("is_embedded = false");
        });

        // --- ExperiencePso — heavy cold half of the Experience vessel (OD-174 §6.3.1) ---
        modelBuilder.Entity<ExperiencePsoEntity>(entity =>
        {
            entity.ToTable("experience_pso");
            // The cold row is keyed by the experience id, so there is at most one per experience.
            // No relationship to the experiences table is configured in this block.
            entity.HasKey(p => p.ExperienceId);

            entity.Property(p => p.ExperienceId).HasColumnName("experience_id").HasMaxLength(64);
            // The cold payload is a required jsonb document in a column named pso.
            entity.Property(p => p.PsoJson).HasColumnName("pso").HasColumnType("jsonb").IsRequired();
            entity.Property(p => p.ExtractedAt).HasColumnName("extracted_at");
        });

        // --- SyncCursor (durable LWW sync cursor — one row per peer) ---
        modelBuilder.Entity<SyncCursorEntity>(entity =>
        {
            entity.ToTable("sync_cursors");

            // There is one cursor per origin, keyed by the origin name.
            entity.HasKey(c => c.Origin);

            entity.Property(c => c.Origin).HasColumnName("origin").HasMaxLength(128).IsRequired();
            // The offset is required and stored in a column named offset. UpdatedAt records when
            // the cursor last moved.
            entity.Property(c => c.Offset).HasColumnName("offset").IsRequired();
            entity.Property(c => c.UpdatedAt).HasColumnName("updated_at").IsRequired();
        });

        // --- TenantAlias ---
        modelBuilder.Entity<TenantAliasEntity>(entity =>
        {
            entity.ToTable("tenant_aliases");

            // Each alias is its own key, so it resolves to exactly one tenant id. Several aliases
            // may point to the same tenant.
            entity.HasKey(a => a.Alias);

            entity.Property(a => a.Alias).HasColumnName("alias").HasMaxLength(128).IsRequired();
            entity.Property(a => a.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(a => a.CreatedAt).HasColumnName("created_at").IsRequired();
        });

        // --- FederationContract ---
        modelBuilder.Entity<FederationContractEntity>(entity =>
        {
            entity.ToTable("federation_contracts");

            entity.HasKey(c => c.Id);
            entity.Property(c => c.Id).HasColumnName("id").HasMaxLength(128);
            // The contract document is required and unbounded, and both parties are required ids
            // of at most 128 characters.
            entity.Property(c => c.Document).HasColumnName("document").IsRequired();
            entity.Property(c => c.PartyA).HasColumnName("party_a").HasMaxLength(128).IsRequired();
            entity.Property(c => c.PartyB).HasColumnName("party_b").HasMaxLength(128).IsRequired();
            entity.Property(c => c.Version).HasColumnName("version");
            entity.Property(c => c.ValidFrom).HasColumnName("valid_from");
            entity.Property(c => c.ValidUntil).HasColumnName("valid_until");
            entity.Property(c => c.FullySigned).HasColumnName("fully_signed");
            entity.Property(c => c.RecordedAt).HasColumnName("recorded_at");

            // The two party indexes let a query find contracts from either side, whichever party
            // is known.
            entity.HasIndex(c => c.PartyA);
            entity.HasIndex(c => c.PartyB);
        });

        // --- VersionLedger (work-unit version binder; OD-92) ---
        modelBuilder.Entity<ValraVan.Domain.Aggregates.VersionLedger>(entity =>
        {
            entity.ToTable("version_ledgers");

            entity.HasKey(v => v.Id);
            // The ledger id is a string of at most 128 characters. The work unit id allows up to
            // 384.
            entity.Property(v => v.Id).HasColumnName("id").HasMaxLength(128);
            entity.Property(v => v.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(v => v.WorkUnitId).HasColumnName("work_unit_id").HasMaxLength(384).IsRequired();
            entity.Property(v => v.Line).HasColumnName("line").HasMaxLength(64).IsRequired();
            entity.Property(v => v.LastFinalized).HasColumnName("last_finalized").HasMaxLength(64).IsRequired();
            entity.Property(v => v.LastFinalizedAtUtc).HasColumnName("last_finalized_at");
            entity.Property(v => v.Stage).HasColumnName("stage").HasMaxLength(16).IsRequired();
            entity.Property(v => v.Staged).HasColumnName("staged");
            entity.Property(v => v.PendingMajor).HasColumnName("pending_major");
            entity.Property(v => v.PendingMinor).HasColumnName("pending_minor");
            entity.Property(v => v.PendingPatch).HasColumnName("pending_patch");
            entity.Property(v => v.PreReleaseCounter).HasColumnName("prerelease_counter");
            entity.Property(v => v.BoundBranch).HasColumnName("bound_branch").HasMaxLength(256);
            entity.Property(v => v.SpawnedFromLine).HasColumnName("spawned_from_line").HasMaxLength(64);
            entity.Property(v => v.LastReleaseAnchorSha).HasColumnName("last_release_anchor_sha").HasMaxLength(64);
            // The Status property is stored in a column named line_status, not status.
            entity.Property(v => v.Status).HasColumnName("line_status").HasMaxLength(16).IsRequired();
            entity.Property(v => v.Version).HasColumnName("version");
            entity.Property(v => v.IsDeleted).HasColumnName("is_deleted");
            entity.Property(v => v.CreatedAt).HasColumnName("created_at");
            entity.Property(v => v.UpdatedAt).HasColumnName("updated_at");

            // These four computed properties are left out of the table, so changing how they are
            // derived needs no schema change.
            entity.Ignore(v => v.HasPendingBumps);
            entity.Ignore(v => v.PublishClosesCycle);
            entity.Ignore(v => v.IsMaintenance);
            entity.Ignore(v => v.IsStageless);

            // Each tenant has at most one ledger per work unit and line; creating a second ledger
            // for the same triple fails on this index.
            entity.HasIndex(v => new { v.TenantId, v.WorkUnitId, v.Line })
                .IsUnique()
                .HasDatabaseName("ix_version_ledgers_work_unit_line");
        });

        // --- VersionBumpLog (claim-before-bump idempotency + audit; OD-92 §2.3) ---
        modelBuilder.Entity<VersionBumpLogEntity>(entity =>
        {
            entity.ToTable("version_bump_log");

            entity.HasKey(b => b.Id);
            // The log id is generated by the database on insert and read back by EF.
            entity.Property(b => b.Id).HasColumnName("id").ValueGeneratedOnAdd();
            entity.Property(b => b.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(b => b.LedgerId).HasColumnName("ledger_id").HasMaxLength(128).IsRequired();
            entity.Property(b => b.Line).HasColumnName("line").HasMaxLength(64).IsRequired();
            entity.Property(b => b.TriggerItemId).HasColumnName("trigger_item_id");
            entity.Property(b => b.RuleId).HasColumnName("rule_id").HasMaxLength(128).IsRequired();
            entity.Property(b => b.CorrelationId).HasColumnName("correlation_id").HasMaxLength(512);
            entity.Property(b => b.ContentType).HasColumnName("content_type").HasMaxLength(128).IsRequired();
            entity.Property(b => b.ClaimedAt).HasColumnName("claimed_at");

            // Inserting the log row is the claim: a second claim for the same ledger, line,
            // trigger item and rule fails on this index, so the bump is taken at most once for
            // that combination.
            entity.HasIndex(b => new { b.LedgerId, b.Line, b.TriggerItemId, b.RuleId })
                .IsUnique()
                .HasDatabaseName("ix_version_bump_log_trigger");
            // When a correlation id is present, at most one bump per ledger, correlation and
            // content type can be claimed. Rows without a correlation id are outside this index.
            entity.HasIndex(b => new { b.LedgerId, b.CorrelationId, b.ContentType })
                .IsUnique()
                .HasFilter("correlation_id IS NOT NULL")
                .HasDatabaseName("ix_version_bump_log_semantic");
        });

        // --- VersionRule (QUA-1225 OD-92 §4 — Content → Version operator rules) ---
        modelBuilder.Entity<VersionRuleEntity>(entity =>
        {
            entity.ToTable("version_rules");

            entity.HasKey(r => r.Id);
            entity.Property(r => r.Id).HasColumnName("id");
            entity.Property(r => r.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(r => r.Source).HasColumnName("source").HasMaxLength(64).IsRequired();
            entity.Property(r => r.ContentType).HasColumnName("content_type").HasMaxLength(128).IsRequired();
            entity.Property(r => r.BumpLevel).HasColumnName("bump_level").HasMaxLength(16).IsRequired();
            entity.Property(r => r.StageTransition).HasColumnName("stage_transition").HasMaxLength(16);
            entity.Property(r => r.LineSpawn).HasColumnName("line_spawn");
            entity.Property(r => r.Enabled).HasColumnName("enabled");
            entity.Property(r => r.CreatedAt).HasColumnName("created_at");
            entity.Property(r => r.UpdatedAt).HasColumnName("updated_at");

            // Each tenant has at most one rule per source and content type.
            entity.HasIndex(r => new { r.TenantId, r.Source, r.ContentType })
                .IsUnique()
                .HasDatabaseName("ix_version_rules_tenant_source_type");
        });

        // --- VersionPolicy (QUA-1244 OD-90 §9.4 R8 — operator policy) ---
        modelBuilder.Entity<VersionPolicyEntity>(entity =>
        {
            entity.ToTable("version_policies");

            entity.HasKey(p => p.Id);
            entity.Property(p => p.Id).HasColumnName("id");
            entity.Property(p => p.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(p => p.WorkUnitId).HasColumnName("work_unit_id").HasMaxLength(384);
            entity.Property(p => p.PolicyJson).HasColumnName("policy_json").HasColumnType("jsonb").IsRequired();
            entity.Property(p => p.CreatedAt).HasColumnName("created_at");
            entity.Property(p => p.UpdatedAt).HasColumnName("updated_at");

            // Each tenant has at most one policy per work unit id.
            entity.HasIndex(p => new { p.TenantId, p.WorkUnitId })
                .IsUnique()
                .HasDatabaseName("ix_version_policies_tenant_work_unit");
        });

        // --- HeartbeatTriageSettings (QUA-1252 OD-90 §12.3 R11 — maintenance skill policy; singleton) ---
        modelBuilder.Entity<HeartbeatTriageSettingsEntity>(entity =>
        {
            entity.ToTable("heartbeat_triage_settings");

            entity.HasKey(p => p.Id);
            entity.Property(p => p.Id).HasColumnName("id").HasMaxLength(64);
            // The settings are one required jsonb document. The row also records when it was
            // updated and by whom.
            entity.Property(p => p.SettingsJson).HasColumnName("settings_json").HasColumnType("jsonb").IsRequired();
            entity.Property(p => p.UpdatedAt).HasColumnName("updated_at");
            entity.Property(p => p.UpdatedBy).HasColumnName("updated_by").HasMaxLength(256);
        });
    }

    /// <summary>
    /// Maps <see cref="InboxJson.Text"/> — an in-document JSON path lookup — onto the active provider:
    /// <c>json_extract</c> on SQLite and <c>jsonb_extract_path_text</c> on PostgreSQL.
    /// Other providers get no translation.
    /// The path argument must be a constant; it is split on '.' into segments.
    /// </summary>
    private void MapInboxJson(ModelBuilder modelBuilder)
    {
        // The method is looked up by name through reflection. An overload of Text would make the
        // lookup ambiguous and throw, and a Text that is no longer public returns null, which the
        // throw below reports.
        System.Reflection.MethodInfo text = typeof(InboxJson).GetMethod(nameof(InboxJson.Text))
            ?? throw new System.InvalidOperationException(
                $"{nameof(InboxJson)}.{nameof(InboxJson.Text)} not found");

        // Both checks compare exact provider names, so a provider registered under any other name
        // matches neither.
        bool isSqlite = Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite";
        bool isPostgres = Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL";

        // A provider this class does not know gets no translation.
        if (!isSqlite && !isPostgres)
        {
            // Returning here registers no function at all, so a query that calls InboxJson.Text
            // has no translation on that provider.
            return;
        }

        // Registers the method as a database function, so a LINQ query that calls it is translated
        // into SQL instead of being run in memory.
        DbFunctionBuilder function = modelBuilder.HasDbFunction(text);
        // The function's result may be null, for example when the path does not exist in the
        // document.
        function.IsNullable();
        // The callback runs when a query is translated, receiving the call's arguments as SQL
        // expressions. It uses the provider flags captured above.
        function.HasTranslation(args =>
        {
            // The first argument is the JSON column or expression. The second is the path, which
            // must arrive as a constant and is split on dots with empty segments dropped, so
            // "a..b." gives the segments a and b.
            SqlExpression json = args[0];
            // A non-constant path cannot be translated: PostgreSQL's extractor takes one argument per segment.
            string[] segments = ((string)((args[1] as SqlConstantExpression)
                    ?? throw new System.InvalidOperationException(
                        $"{nameof(InboxJson)}.{nameof(InboxJson.Text)} needs a constant path. The view compiler bakes one in; "
                        + "a parameterised path cannot be translated on PostgreSQL, whose extractor takes one argument per path segment.")).Value!)
                .Split('.', System.StringSplitOptions.RemoveEmptyEntries);

            // One text mapping is reused for the path constants and for the result, so both are
            // rendered and read as text.
            RelationalTypeMapping stringMapping = new StringTypeMapping("text", System.Data.DbType.String);

            // For the path "meta.owner.name", SQLite gets json_extract(col, '$.meta.owner.name')
            // and PostgreSQL gets jsonb_extract_path_text(col, 'meta', 'owner', 'name'). A key
            // that itself contains a dot cannot be addressed. The propagation array needs one
            // entry per argument: two on SQLite, and one plus the segment count on PostgreSQL.
            return isSqlite
                // SQLite: a single `$.a.b` path argument.
                ? new SqlFunctionExpression("json_extract",
                    new SqlExpression[] { json, new SqlConstantExpression("$." + string.Join('.', segments), stringMapping) },
                    true,
                    new[] { false, false },
                    typeof(string),
                    stringMapping)
                // PostgreSQL: the variadic extractor, one constant argument per path segment.
                : new SqlFunctionExpression("jsonb_extract_path_text",
                    new[] { json }.Concat(segments.Select(s =>
                        (SqlExpression)new SqlConstantExpression(s, stringMapping))).ToList(),
                    true,
                    new[] { false }.Concat(segments.Select(_ => false)).ToArray(),
                    typeof(string),
                    stringMapping);
        });
    }
}
