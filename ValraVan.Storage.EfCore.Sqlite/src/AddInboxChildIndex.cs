/*
 * Adds a partial composite index named ix_inbox_children to the inbox_items table over
 * parent_item_id and created_at. The index holds only rows whose parent_item_id is not null, and
 * rolling back removes that same index. EF Core runs Up when migrating forward and Down when
 * reverting. The Migration id sets where this step falls among the ordered migrations and how it
 * is recorded in the migrations history table. BuildTargetModel describes the whole SQLite model
 * of ValraVanDbContext once the index exists, and its inbox_items entry repeats the same index so
 * the model and the schema agree.
 */
using System;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValraVanDbContext))]
    [Migration("20260815073648_AddInboxChildIndex")]
    public class AddInboxChildIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creating the index changes no rows; on a populated table the cost is one pass over
            // inbox_items to build it. Column order matters. Because parent_item_id leads, a query
            // for one parent's children can seek straight to that parent and read its rows already
            // sorted by created_at, with no separate sort step. Rows with a null parent_item_id
            // never enter the index, so it grows only with child rows. A query that compares
            // parent_item_id for equality implies the IS NOT NULL filter, which lets SQLite choose
            // this partial index.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_children",
                table: "inbox_items",
                columns: new[] { "parent_item_id", "created_at" },
                filter: "parent_item_id IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the index by the same name Up gave it, so the two names have to change
            // together or Down will not find the index to drop. Only the index goes. The
            // inbox_items table and its rows stay as they are, and queries that used the index
            // still return the same rows, only without the ordered seek by parent and creation
            // time.
            migrationBuilder.DropIndex(
                name: "ix_inbox_children",
                table: "inbox_items");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9");

            // The entity is named by a type-name string rather than a CLR type, so this model
            // stays valid however the class itself later changes. No property here calls
            // HasColumnName, so each column takes the property name as written, for example
            // IdempotencyKey, unlike the snake_case tables further down. Its time fields are long
            // values stored as INTEGER, not DateTime text.
            modelBuilder.Entity("Dispatch.IO.InboxEntry", b =>
                {
                    // The Guid key is generated on add. When an entity is added with Guid.Empty,
                    // EF Core creates a new Guid on the client before the INSERT. SQLite has no
                    // native Guid type, so the value is kept as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    // IdempotencyKey is required and made unique by IX_InboxEntries_IdempotencyKey
                    // below. Inserting a second entry with the same key therefore fails with a
                    // constraint error instead of storing a duplicate. The 512-character limit
                    // lives only in the model, because SQLite does not enforce length on a TEXT
                    // column.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    // LockedUntil, ProcessedAt and RetryAfter are nullable longs in INTEGER
                    // columns. A stored null stays distinct from a stored 0, so readers can tell a
                    // missing lock or retry time from a zero value.
                    b.Property<long?>("LockedUntil")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Metadata")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    // Payload is a required byte array stored as a BLOB. Its bytes are kept
                    // exactly as given, with no text encoding applied, and the column cannot be
                    // null.
                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long?>("ProcessedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_InboxEntries_IdempotencyKey");

                    // IX_InboxEntries_Pending orders rows by Status, then RetryCount, then
                    // CreatedAt. A query filtering on Status, or on Status and RetryCount, can
                    // seek into it and read matching rows in CreatedAt order. A query on CreatedAt
                    // alone cannot seek with it, because CreatedAt is the last column.
                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_InboxEntries_Pending");

                    // Passing null as the schema leaves the table unprefixed in SQLite's main
                    // database. Every table in this model is mapped the same way.
                    b.ToTable("InboxEntries", (string)null);
                });

            // The outbox entry repeats the inbox entry's retry, lock, status and payload columns
            // but has no idempotency key or ProcessedAt. In their place it has Destinations,
            // DispatchedAt and DispatchedGateways. Like the inbox entry, it uses property names as
            // column names.
            modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Destinations")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("DispatchedAt")
                        .HasColumnType("INTEGER");

                    // DispatchedGateways is required and also generated on add with the SQL
                    // default '[]'. If the property still holds null at insert, EF Core leaves the
                    // column out of the INSERT and SQLite stores the text [] instead, so a stored
                    // row never lacks a value. The single quotes belong to the SQL literal and are
                    // not part of the stored text.
                    b.Property<string>("DispatchedGateways")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("'[]'");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LockedUntil")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Metadata")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // IX_OutboxEntries_Pending has the same three columns in the same order as the
                    // inbox pending index. The same leftmost-prefix rule therefore decides which
                    // outbox queries can seek into it.
                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_OutboxEntries_Pending");

                    b.ToTable("OutboxEntries", (string)null);
                });

            // The entity maps to experiences, with a snake_case column name set on every property.
            // Its key is a string Id of at most 64 characters with no value generation, so the Id
            // must be set before the row is saved.
            modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // PrimitiveCollection stores AlternativeIds as one TEXT column holding a JSON
                    // array, so an empty list is kept as [] and the column is never null.
                    // ChildIds, RelatedErrors, RelatedFiles, RelatedTools and Tags below are
                    // mapped the same way. Filtering on a single element is therefore translated
                    // through SQLite's JSON functions rather than a plain column comparison.
                    b.PrimitiveCollection<string>("AlternativeIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("alternative_ids");

                    b.Property<string>("Attribution")
                        .HasColumnType("TEXT")
                        .HasColumnName("attribution");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    b.PrimitiveCollection<string>("ChildIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("child_ids");

                    b.Property<string>("CodeExample")
                        .HasColumnType("TEXT")
                        .HasColumnName("code_example");

                    b.Property<double>("ConfidenceScore")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence_score");

                    b.Property<string>("Context")
                        .HasColumnType("TEXT")
                        .HasColumnName("context");

                    b.Property<string>("Contributors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("contributors");

                    // CreatedAt and CreatedAtUtc are both non-null DateTime values stored as TEXT.
                    // SQLite compares them as strings, and that order matches time order only
                    // because EF Core writes them in a fixed year-first format with padded fields.
                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<string>("EmbeddingId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_id");

                    b.Property<string>("EntityKey")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_key");

                    b.Property<string>("EventNarrative")
                        .HasColumnType("TEXT")
                        .HasColumnName("event_narrative");

                    // IsDeleted and IsEmbedded are bools stored as INTEGER 0 or 1, because SQLite
                    // has no boolean column type.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    b.Property<bool>("IsEmbedded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_embedded");

                    b.Property<DateTime?>("LastRecalledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_recalled_at");

                    b.Property<int>("NegativeFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("negative_feedback_count");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    b.Property<string>("ParentId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_id");

                    b.Property<int>("PositiveFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("positive_feedback_count");

                    b.Property<string>("Problem")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("problem");

                    b.Property<string>("ProjectContext")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("project_context");

                    b.PrimitiveCollection<string>("RelatedErrors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_errors");

                    b.PrimitiveCollection<string>("RelatedFiles")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_files");

                    b.PrimitiveCollection<string>("RelatedTools")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_tools");

                    b.Property<string>("Solution")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("solution");

                    b.Property<string>("SupersedesId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("supersedes_id");

                    b.PrimitiveCollection<string>("Tags")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tags");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usage_count");

                    // Version is an ordinary long column. This model does not mark it as a
                    // concurrency token, so EF Core adds no version check to the UPDATE statements
                    // it issues for this table.
                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("EntityKey")
                        .HasDatabaseName("ix_experiences_entity_key");

                    // ix_experiences_unembedded is a partial index that holds only rows matching
                    // is_embedded = false. A scan for rows still waiting to be embedded therefore
                    // reads just those entries and not the whole table. SQLite uses it only when
                    // the query's own WHERE clause implies the same condition.
                    b.HasIndex("IsEmbedded")
                        .HasDatabaseName("ix_experiences_unembedded")
                        .HasFilter("is_embedded = false");

                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_experiences_updated");

                    // ix_experiences_category_updated leads with Category, so a listing for one
                    // category can seek to it and walk its rows in UpdatedAt order.
                    // ix_experiences_updated gives the same UpdatedAt ordering across all
                    // categories.
                    b.HasIndex("Category", "UpdatedAt")
                        .HasDatabaseName("ix_experiences_category_updated");

                    b.ToTable("experiences", (string)null);
                });

            // The entity maps to version_ledgers with a string key of up to 128 characters. The
            // pending major, minor and patch counters and the prerelease counter are separate
            // INTEGER columns, so each is read and updated as a number and never parsed out of a
            // combined version string.
            modelBuilder.Entity("ValraVan.Domain.Aggregates.VersionLedger", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("BoundBranch")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("bound_branch");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    b.Property<string>("LastFinalized")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized");

                    b.Property<DateTime?>("LastFinalizedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized_at");

                    b.Property<string>("LastReleaseAnchorSha")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_release_anchor_sha");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("line");

                    b.Property<int>("PendingMajor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_major");

                    b.Property<int>("PendingMinor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_minor");

                    b.Property<int>("PendingPatch")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_patch");

                    b.Property<int>("PreReleaseCounter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("prerelease_counter");

                    b.Property<string>("SpawnedFromLine")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("spawned_from_line");

                    b.Property<string>("Stage")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("stage");

                    b.Property<bool>("Staged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("staged");

                    // The Status property is stored in a column named line_status, not status. Raw
                    // SQL against version_ledgers must use that column name.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("line_status");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<string>("WorkUnitId")
                        .IsRequired()
                        .HasMaxLength(384)
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id");

                    b.HasKey("Id");

                    // ix_version_ledgers_work_unit_line is unique over TenantId, WorkUnitId and
                    // Line, and all three are required. A tenant can therefore have at most one
                    // ledger per work unit and line. For example, a second row for tenant t1, work
                    // unit w1 and line main is rejected, while the same work unit on a different
                    // line is accepted.
                    b.HasIndex("TenantId", "WorkUnitId", "Line")
                        .IsUnique()
                        .HasDatabaseName("ix_version_ledgers_work_unit_line");

                    b.ToTable("version_ledgers", (string)null);
                });

            // The entity maps to agent_threads. Changes, Config and Stats are required TEXT
            // columns with no length limit. LinkedExperienceIds is stored as a JSON-array
            // primitive collection, like the list columns on experiences.
            modelBuilder.Entity("ValraVan.Domain.Entities.AgentThread", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("AgentSessionId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_session_id");

                    b.Property<string>("AgentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_type");

                    b.Property<string>("Changes")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("changes");

                    b.Property<string>("Config")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("config");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    b.Property<DateTime>("LastActivityAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_activity_at");

                    b.PrimitiveCollection<string>("LinkedExperienceIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("linked_experience_ids");

                    b.Property<string>("ProjectPath")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("project_path");

                    b.Property<string>("Stats")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("stats");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<DateTime?>("SummarizedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("summarized_at");

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<int>("UpsertCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("upsert_count");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // ix_agent_threads_session_status serves lookups by agent session, optionally
                    // narrowed by status. ix_agent_threads_status_activity serves lookups by
                    // status ordered by LastActivityAt. Neither index is unique, so several
                    // threads may share the same session and status.
                    b.HasIndex("AgentSessionId", "Status")
                        .HasDatabaseName("ix_agent_threads_session_status");

                    b.HasIndex("Status", "LastActivityAt")
                        .HasDatabaseName("ix_agent_threads_status_activity");

                    b.ToTable("agent_threads", (string)null);
                });

            // The entity maps to conversation_caches. ExpiresAt and TtlSeconds are stored as
            // separate columns, and nothing in this model derives one from the other, so each
            // holds whatever value was written.
            modelBuilder.Entity("ValraVan.Domain.Entities.ConversationCache", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<int>("AccessCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("access_count");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_id");

                    b.Property<string>("ConversationId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("conversation_id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("DataType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("data_type");

                    b.Property<DateTime>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    b.Property<DateTime?>("LastAccessedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_accessed_at");

                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata");

                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    b.Property<int>("TtlSeconds")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ttl_seconds");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    b.HasKey("Id");

                    // ix_conversation_caches_expires lets a sweep for rows past a cut-off time
                    // seek on ExpiresAt. Because the column is TEXT, the cut-off has to use the
                    // same format EF Core writes for string comparison to give time order.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_conversation_caches_expires");

                    // ix_conversation_caches_conv_key is not unique, so the database accepts
                    // several rows with the same ConversationId and Key. The index speeds up
                    // lookup by that pair but does not restrict it.
                    b.HasIndex("ConversationId", "Key")
                        .HasDatabaseName("ix_conversation_caches_conv_key");

                    b.ToTable("conversation_caches", (string)null);
                });

            // The entity maps to experience_categories. ParentId is an optional string that can
            // hold another row's Id, but the model configures no foreign key. The database
            // therefore checks neither that the parent exists nor that parent links form a tree.
            modelBuilder.Entity("ValraVan.Domain.Entities.ExperienceCategory", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Color")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("color");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("display_name");

                    b.Property<int>("ExperienceCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("experience_count");

                    b.Property<string>("Icon")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("icon");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("ParentId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_id");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sort_order");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // ix_experience_categories_name is not unique, so two categories may share a
                    // Name. ix_experience_categories_parent lets the children of one parent be
                    // found by seek.
                    b.HasIndex("Name")
                        .HasDatabaseName("ix_experience_categories_name");

                    b.HasIndex("ParentId")
                        .HasDatabaseName("ix_experience_categories_parent");

                    b.ToTable("experience_categories", (string)null);
                });

            // A tenant row has two identifiers: the primary key Id, up to 64 characters, and a
            // separate TenantId, up to 128 characters. ix_tenants_tenant_id makes TenantId unique,
            // so a lookup by TenantId returns at most one row.
            modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("database_name");

                    b.Property<string>("DatabaseRole")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("database_role");

                    b.Property<string>("IdentityRealm")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("identity_realm");

                    b.Property<string>("SecretNamespace")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("secret_namespace");

                    b.Property<string>("Settings")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("settings");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("TenantName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_name");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId")
                        .IsUnique()
                        .HasDatabaseName("ix_tenants_tenant_id");

                    b.ToTable("tenants", (string)null);
                });

            // The entity is keyed by SourceId and, like the inbox and outbox entries, keeps
            // property names as column names. AllowedIpRanges is unbounded nullable text, and the
            // header-name columns are optional except SignatureHeader.
            modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
                {
                    b.Property<string>("SourceId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("AllowedIpRanges")
                        .HasColumnType("TEXT");

                    b.Property<string>("ApiKey")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApiKeyHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryIdHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Secret")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("SignatureHeader")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TimestampHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // TimestampToleranceSec is a non-null int with no default, so a row saved
                    // without setting it stores 0.
                    b.Property<int>("TimestampToleranceSec")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("SourceId");

                    // This index has no explicit name, so EF Core names it by convention from the
                    // table and column: IX_WebhookRegistrations_TenantId. It is not unique, so a
                    // tenant can have many registrations.
                    b.HasIndex("TenantId");

                    b.ToTable("WebhookRegistrations", (string)null);
                });

            // The entity maps to DeadLetterMessages with a string key of up to 50 characters.
            // MessageData is required and unbounded. Reason, Resolution and Source are required
            // short strings capped in the model at 30, 20 and 20 characters.
            modelBuilder.Entity("ValraVan.Storage.EfCore.DeadLetterMessageEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DeadLetteredAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExceptionDetails")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalMessageId")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OriginalTimestamp")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<string>("Resolution")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResolutionNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TotalAttempts")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("MessageType");

                    b.HasIndex("OriginalMessageId");

                    b.HasIndex("Reason");

                    b.HasIndex("Resolution");

                    // This composite index orders rows by Resolution, then DeadLetteredAt, so a
                    // list of messages in one resolution state comes back in dead-lettering order
                    // straight from the index. It and the four single-column indexes above are all
                    // non-unique, so one OriginalMessageId may appear in several rows.
                    b.HasIndex("Resolution", "DeadLetteredAt");

                    b.ToTable("DeadLetterMessages", (string)null);
                });

            // The entity maps to audit_events with a string key of at most 32 characters and no
            // value generation, so callers must set the id. Each of its three indexes pairs a
            // lookup column with Timestamp, which gives time-ordered reads by action, by actor or
            // by tenant.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.AuditEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("ActorId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_id");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_type");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<long?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    b.Property<string>("IpAddress")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("ip_address");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata_json");

                    b.Property<string>("Operation")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    b.Property<string>("ResourceId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_id");

                    b.Property<string>("ResourceType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_type");

                    b.Property<string>("SessionId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("session_id");

                    b.Property<string>("Source")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    // TenantId is optional here, unlike most tenant columns in this model, so
                    // audit rows without a tenant are accepted. The tenant and time index still
                    // contains those rows, grouped under null.
                    b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime>("Timestamp")
                        .HasColumnType("TEXT")
                        .HasColumnName("timestamp");

                    b.Property<string>("UserAgent")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_agent");

                    b.HasKey("Id");

                    b.HasIndex("Action", "Timestamp")
                        .HasDatabaseName("ix_audit_events_action_time");

                    b.HasIndex("ActorId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_actor_time");

                    b.HasIndex("TenantId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_tenant_time");

                    b.ToTable("audit_events", (string)null);
                });

            // The entity maps to consent_rule_events. Actor, EventType, Surface and TenantId are
            // required and OccurredAt is non-null; the remaining columns may be null. Its two
            // indexes give time-ordered reads per actor and per tenant.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ConsentRuleEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    b.Property<string>("Capability")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("capability");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<string>("Level")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("level");

                    b.Property<DateTime>("OccurredAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("occurred_at");

                    b.Property<string>("Operation")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation");

                    b.Property<string>("OperationString")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_string");

                    b.Property<string>("PluginName")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_name");

                    b.Property<string>("RuleJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    b.Property<string>("Source")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.Property<string>("Surface")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("surface");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.HasKey("Id");

                    b.HasIndex("Actor", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_actor_time");

                    b.HasIndex("TenantId", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_tenant_time");

                    b.ToTable("consent_rule_events", (string)null);
                });

            // The entity maps to inbox_event_type_overrides with a Guid key generated on add. The
            // unique index over TenantId and ContentType allows one override per content type per
            // tenant. Having no explicit name, that index is called
            // IX_inbox_event_type_overrides_TenantId_ContentType by convention.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Behavior")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("behavior");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ContentType")
                        .IsUnique();

                    b.ToTable("inbox_event_type_overrides", (string)null);
                });

            // ExperienceId is the key, with no value generation, so there is at most one row per
            // experience id. The PsoJson property is stored in a column named pso.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
                {
                    b.Property<string>("ExperienceId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    b.Property<DateTime>("ExtractedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extracted_at");

                    b.Property<string>("PsoJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pso");

                    b.HasKey("ExperienceId");

                    b.ToTable("experience_pso", (string)null);
                });

            // The entity is keyed by Fingerprint. IdentityDocument and SignaturePublicKey are
            // required byte arrays stored as BLOBs. Generation is a plain int with no default, so
            // an unset value is saved as 0.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationPeerEntity", b =>
                {
                    b.Property<string>("Fingerprint")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("Generation")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("IdentityDocument")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<bool>("IsTrusted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("SignaturePublicKey")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("TrustedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Fingerprint");

                    b.HasIndex("IsTrusted");

                    b.ToTable("federation_peers", (string)null);
                });

            // The key has three parts, TenantId, FocusKey and Name, so a name is unique only
            // within one tenant and focus key. For example, tenant t1 may hold notes.md under two
            // different focus keys, but not twice under the same one.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusAttachmentEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("FocusKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_key");

                    b.Property<string>("Name")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("CreatedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size_bytes");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("TenantId", "FocusKey", "Name");

                    // idx_focus_attachments_focus covers the first two key columns. It serves
                    // listings of every attachment for one tenant and focus key, ordered within
                    // that pair by nothing beyond the index itself.
                    b.HasIndex("TenantId", "FocusKey")
                        .HasDatabaseName("idx_focus_attachments_focus");

                    b.ToTable("focus_attachments", (string)null);
                });

            // The entity is keyed by a string SnapshotId. Several properties map to column names
            // that differ from the property names, such as AuditLogJson to audit_log,
            // FocusDataJson to focus_data and ParentSnapshotId to parent_snapshot. Raw SQL has to
            // use the column names.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
                {
                    b.Property<string>("SnapshotId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT")
                        .HasColumnName("snapshot_id");

                    b.Property<string>("AuditLogJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("audit_log");

                    b.Property<DateTime>("CommittedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("committed_at");

                    b.Property<string>("CommittedBy")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("committed_by");

                    b.PrimitiveCollection<string>("ExperienceIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_ids");

                    b.Property<string>("FocusDataJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_data");

                    b.Property<string>("FocusKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_key");

                    b.Property<string>("MemoriesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("memories");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata");

                    b.Property<string>("ParentSnapshotId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_snapshot");

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.Property<string>("TasksJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("tasks");

                    b.HasKey("SnapshotId");

                    // idx_focus_snapshots_committed is stored in descending CommittedAt order, so
                    // newest-first listings read it from the front.
                    b.HasIndex("CommittedAt")
                        .IsDescending()
                        .HasDatabaseName("idx_focus_snapshots_committed");

                    b.HasIndex("FocusKey")
                        .HasDatabaseName("idx_focus_snapshots_key");

                    // idx_focus_snapshots_chain lets the snapshots that name a given parent be
                    // found without a table scan. No foreign key ties ParentSnapshotId to an
                    // existing row.
                    b.HasIndex("ParentSnapshotId")
                        .HasDatabaseName("idx_focus_snapshots_chain");

                    b.ToTable("focus_snapshots", (string)null);
                });

            // The entity maps to inbox_activity with a Guid key generated on add. It stores both
            // an AggregateId Guid and an AggregateKey string. Its LifecycleSequence is a required
            // long with no database default, unlike the column of the same name on inbox_items.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxActivityEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    b.Property<string>("ActorUserId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_user_id");

                    b.Property<Guid>("AggregateId")
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_id");

                    b.Property<string>("AggregateKey")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key");

                    b.Property<DateTime>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    b.Property<string>("DetailsJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("details");

                    b.Property<long>("LifecycleSequence")
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "AggregateKey")
                        .HasDatabaseName("ix_inbox_activity_key");

                    // ix_inbox_activity_timeline orders rows by tenant, then AggregateId, then At,
                    // so one aggregate's activity comes back in time order from the index.
                    // ix_inbox_activity_key serves lookups by AggregateKey within a tenant and is
                    // not unique.
                    b.HasIndex("TenantId", "AggregateId", "At")
                        .HasDatabaseName("ix_inbox_activity_timeline");

                    b.ToTable("inbox_activity", (string)null);
                });

            // The entity maps to inbox_items, the table this migration indexes. Several of its
            // properties are generated on add with database defaults. EF Core leaves such a
            // property out of the INSERT while its C# value is still the type's default, and
            // SQLite then fills in the configured value. Most of its six indexes are partial, so
            // each holds only the rows its filter admits.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxItemEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime?>("AckedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_at");

                    b.Property<string>("AckedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_by");

                    b.Property<string>("AggregateKey")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key");

                    b.PrimitiveCollection<string>("ApproverTargets")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets");

                    b.PrimitiveCollection<string>("CanonicalTags")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("canonical_tags");

                    b.Property<string>("Category")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_json");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id");

                    // CreatedAt defaults to SQLite's CURRENT_TIMESTAMP, which yields UTC text in
                    // year-month-day hour:minute:second form with no fractional seconds. If the
                    // entity still holds default(DateTime) at insert, EF Core omits the column and
                    // the database stamps it. Any other value is written as given. UpdatedAt below
                    // follows the same rule, and both defaults apply only on insert, never on
                    // later updates.
                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("DeferredBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_by");

                    b.Property<DateTime?>("DeferredUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_until");

                    // EmbeddingVector is a primitive collection without IsRequired, so its column
                    // may be null, which SQLite keeps distinct from an empty JSON array [].
                    b.PrimitiveCollection<string>("EmbeddingVector")
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_vector");

                    // EscalationLevel defaults to 0 in the database. Since 0 is also int's
                    // default, EF Core omits the column when the value is 0 and SQLite writes 0
                    // anyway, so both paths store the same number.
                    b.Property<int>("EscalationLevel")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_level");

                    // EscalationTtlSec has a database default of 7200. EF Core treats int's
                    // default 0 as unset, so a caller who explicitly sets 0 still ends up with
                    // 7200 stored: the 0 is left out of the INSERT and the default fills the gap.
                    // A value such as 600 is written as 600.
                    b.Property<int>("EscalationTtlSec")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(7200)
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_ttl_sec");

                    b.Property<Guid?>("ExperienceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<DateTime?>("LastReconciledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_reconciled_at");

                    // LifecycleSequence defaults to 0L, the same as long's default, so a new row
                    // starts at 0 whether or not the column is sent in the INSERT.
                    b.Property<long>("LifecycleSequence")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0L)
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence");

                    // OccurrenceCount defaults to 1. A new row added through EF Core with the
                    // count still at 0 is therefore stored with 1, because EF Core omits a 0 at
                    // insert and the database default applies. Reaching 0 would take a later
                    // update.
                    b.Property<int>("OccurrenceCount")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(1)
                        .HasColumnType("INTEGER")
                        .HasColumnName("occurrence_count");

                    b.Property<string>("OperationParametersJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_parameters");

                    // ParentItemId is an optional Guid stored as TEXT and is the leading column of
                    // the ix_inbox_children index that this migration adds. Whether it is null
                    // decides whether a row enters that index, and also whether the row falls
                    // under the ix_inbox_aggregate uniqueness rule below.
                    b.Property<Guid?>("ParentItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_item_id");

                    // Priority is required and has the database default medium. A null Priority at
                    // insert is left out of the INSERT and stored as medium, so the NOT NULL
                    // constraint is satisfied by the database.
                    b.Property<string>("Priority")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("priority")
                        .HasDefaultValue("medium");

                    b.PrimitiveCollection<string>("RelatedItemIds")
                        .HasColumnType("TEXT")
                        .HasColumnName("related_item_ids");

                    b.Property<DateTime?>("RemoteUpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_updated_at");

                    b.Property<string>("RemoteVersion")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_version");

                    b.Property<string>("ReopenReason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("reopen_reason");

                    b.Property<string>("ReopenedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("reopened_by");

                    b.Property<string>("Resolution")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution");

                    b.Property<string>("ResolutionNote")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_note");

                    b.Property<string>("ResolutionNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_notes");

                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_at");

                    b.Property<string>("ResolvedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_by");

                    b.PrimitiveCollection<string>("SecurityFlags")
                        .HasColumnType("TEXT")
                        .HasColumnName("security_flags");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.Property<string>("SourceId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("source_id");

                    b.Property<string>("SourceUrl")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT")
                        .HasColumnName("source_url");

                    // Status defaults to pending when it is null at insert. Pending and
                    // acknowledged are the two values that admit a row to ix_inbox_escalation
                    // below, so a freshly inserted row that keeps the default enters that index at
                    // once.
                    b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status")
                        .HasDefaultValue("pending");

                    b.Property<string>("SuggestedAction")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_action");

                    b.Property<string>("SuggestedOperation")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_operation");

                    b.Property<string>("Summary")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.PrimitiveCollection<string>("Tags")
                        .HasColumnType("TEXT")
                        .HasColumnName("tags");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    b.Property<string>("UnitOfWork")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("unit_of_work");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    b.Property<Guid?>("WorkflowInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_instance_id");

                    b.Property<Guid?>("WorkflowStepInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_step_instance_id");

                    b.HasKey("Id");

                    // ix_inbox_escalation indexes ExpiresAt only for rows whose status is pending
                    // or acknowledged, and a row leaves the index when its status moves to any
                    // other value. An expiry query has to repeat that status condition for SQLite
                    // to pick this partial index. Rows with a null ExpiresAt are still included
                    // when their status qualifies.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_inbox_escalation")
                        .HasFilter("status IN ('pending', 'acknowledged')");

                    // This entry is the model-side copy of the index created in Up. Its name,
                    // columns and filter must match the CreateIndex call exactly, so that the
                    // model describes the same schema the migration builds.
                    b.HasIndex("ParentItemId", "CreatedAt")
                        .HasDatabaseName("ix_inbox_children")
                        .HasFilter("parent_item_id IS NOT NULL");

                    // ix_inbox_aggregate makes TenantId plus AggregateKey unique only among
                    // top-level rows that have a key. Two rows for tenant t1 with key k and no
                    // parent collide, and the second insert fails. If the second row has a
                    // ParentItemId, it is outside the filter and is accepted. Any number of rows
                    // with a null AggregateKey are also accepted.
                    b.HasIndex("TenantId", "AggregateKey")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_aggregate")
                        .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");

                    // ix_inbox_unit_of_work is a non-unique partial index, so several items in one
                    // tenant may share a UnitOfWork. Rows without a UnitOfWork add nothing to the
                    // index.
                    b.HasIndex("TenantId", "UnitOfWork")
                        .HasDatabaseName("ix_inbox_unit_of_work")
                        .HasFilter("unit_of_work IS NOT NULL");

                    // ix_inbox_dedup rejects a second row with the same TenantId, Source and
                    // SourceId whenever SourceId is set. For example, tenant t1, source s and
                    // SourceId 42 can be stored once. Rows with a null SourceId are never checked
                    // against each other.
                    b.HasIndex("TenantId", "Source", "SourceId")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_dedup")
                        .HasFilter("source_id IS NOT NULL");

                    // ix_inbox_active leads with TenantId, UserId and Status, so a per-user list
                    // filtered by status can seek into it and read rows sorted by Priority, then
                    // CreatedAt. Priority is TEXT, so that sort is alphabetical on the stored
                    // strings.
                    b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                        .HasDatabaseName("ix_inbox_active");

                    b.ToTable("inbox_items", (string)null);
                });

            // The key has three parts, TenantId, AdapterKey and EntityId, so each entity under one
            // adapter and tenant has a single StatusId row. Inserting a second row with the same
            // three values fails, so changing the status means updating the existing row.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxLifecycleStatusEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("AdapterKey")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("adapter_key");

                    b.Property<string>("EntityId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id");

                    b.Property<string>("StatusId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("status_id");

                    b.HasKey("TenantId", "AdapterKey", "EntityId");

                    b.ToTable("inbox_lifecycle_status", (string)null);
                });

            // The entity maps to inbox_rules with a Guid key generated on add. ApproverTargetsJson
            // and RuleType use HasDefaultValue with a literal, so a null at insert is replaced by
            // [] or Correlation. The outbox column sets its [] default through HasDefaultValueSql
            // with quoting, but the stored text is the same.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("ApproverTargetsJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets")
                        .HasDefaultValue("[]");

                    b.Property<string>("Category")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    b.Property<string>("ContentTypesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_types");

                    b.Property<string>("CorrelationTemplate")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_template");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    b.Property<string>("RuleType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_type")
                        .HasDefaultValue("Correlation");

                    b.Property<string>("SourcesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("sources");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("TitlePattern")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title_pattern");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("ViewFilterJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("view_filter");

                    b.HasKey("Id");

                    // Both non-unique indexes lead with TenantId, one followed by Enabled and one
                    // by Priority. With no explicit names, they take EF Core's convention names
                    // built from inbox_rules and their columns.
                    b.HasIndex("TenantId", "Enabled");

                    b.HasIndex("TenantId", "Priority");

                    b.ToTable("inbox_rules", (string)null);
                });

            // The key is TenantId, SchemeId and Version, so every version of a scheme is its own
            // row. Saving version 2 of scheme s for tenant t1 adds a row beside version 1 rather
            // than replacing it, and saving version 2 a second time fails on the key.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.LifecycleSchemeVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("SchemeId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("scheme_id");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("SchemeJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("scheme_json");

                    b.HasKey("TenantId", "SchemeId", "Version");

                    b.ToTable("lifecycle_scheme_versions", (string)null);
                });

            // The key follows the same tenant, id and version pattern, so saga definitions keep
            // one row per version. IsActive is an independent flag, and the model sets no limit on
            // how many versions of one saga have it set.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaDefinitionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("SagaId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("saga_id");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("Json")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("json");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.HasKey("TenantId", "SagaId", "Version");

                    // ix_saga_definitions_tenant repeats the key's first column and serves
                    // listings of every saga definition for one tenant.
                    b.HasIndex("TenantId")
                        .HasDatabaseName("ix_saga_definitions_tenant");

                    b.ToTable("saga_definitions", (string)null);
                });

            // The entity maps to silent_events with a Guid key generated on add. EventType, Source
            // and TenantId are required, and ClassifiedAt is a non-null DateTime stored as TEXT.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SilentEventEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Category")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    b.Property<DateTime>("ClassifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("classified_at");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type");

                    b.Property<string>("Reason")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("reason");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.Property<string>("Summary")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("Urgency")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("urgency");

                    b.HasKey("Id");

                    b.HasIndex("ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_classified_at");

                    // The first index orders every row by ClassifiedAt regardless of tenant.
                    // ix_silent_events_tenant_source_time narrows to one tenant and source and
                    // then orders by ClassifiedAt within that pair.
                    b.HasIndex("TenantId", "Source", "ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_tenant_source_time");

                    b.ToTable("silent_events", (string)null);
                });

            // The entity has a Guid key generated on add. Its unique index on TenantId allows only
            // one language row per tenant, so inserting a second row for the same tenant fails and
            // a change has to update the existing row.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantLanguageEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("lang");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId")
                        .IsUnique();

                    b.ToTable("tenant_languages", (string)null);
                });

            // The entity maps to tool_definitions with a string key of up to 64 characters.
            // InputSchemaJson, OutputSchemaJson and PipelineJson map to the shorter column names
            // input_schema, output_schema and pipeline.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ToolDefinitionEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("Example")
                        .HasColumnType("TEXT")
                        .HasColumnName("example");

                    b.Property<string>("InputSchemaJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("input_schema");

                    b.Property<DateTime?>("LastUsedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_used_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<string>("OutputSchemaJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("output_schema");

                    b.Property<string>("PipelineJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pipeline");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usage_count");

                    b.HasKey("Id");

                    b.HasIndex("Enabled", "Name")
                        .HasDatabaseName("ix_tool_definitions_enabled_name");

                    // Both tool indexes lead with Enabled, so they serve queries that first pick
                    // enabled or disabled tools. One then orders by Name; the other orders by
                    // Category and then UsageCount within a category.
                    b.HasIndex("Enabled", "Category", "UsageCount")
                        .HasDatabaseName("ix_tool_definitions_list");

                    b.ToTable("tool_definitions", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.UserLanguageEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("lang");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    b.HasKey("Id");

                    // The unique index over TenantId and UserId allows one language row per user
                    // within a tenant. The same UserId under a different tenant is a separate row.
                    b.HasIndex("TenantId", "UserId")
                        .IsUnique();

                    b.ToTable("user_languages", (string)null);
                });

            // The key is TenantId, RuleCode and Version, so each version of a rule is kept as a
            // separate row. Retired is a per-version flag, and PluginKey is required on every
            // version.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ValidationRuleVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("RuleCode")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_code");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_key");

                    b.Property<bool>("Retired")
                        .HasColumnType("INTEGER")
                        .HasColumnName("retired");

                    b.Property<string>("RuleJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    b.HasKey("TenantId", "RuleCode", "Version");

                    b.ToTable("validation_rule_versions", (string)null);
                });

            // The long Id is generated on add. With SQLite, an INTEGER primary key is the table's
            // rowid, so the database assigns the next number on insert and EF Core reads it back
            // into the entity.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ClaimedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("claimed_at");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id");

                    b.Property<string>("LedgerId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("ledger_id");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("line");

                    b.Property<string>("RuleId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_id");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<Guid>("TriggerItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("trigger_item_id");

                    b.HasKey("Id");

                    // ix_version_bump_log_semantic allows one row per ledger, correlation id and
                    // content type, but only among rows whose CorrelationId is set. Rows without a
                    // correlation id are limited only by the trigger index below.
                    b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_semantic")
                        .HasFilter("correlation_id IS NOT NULL");

                    // ix_version_bump_log_trigger is unique over ledger, line, triggering item and
                    // rule, all of them required. The same item cannot be logged twice for one
                    // rule on one ledger line: re-inserting ledger L, line main, item X and rule R
                    // fails on this index.
                    b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_trigger");

                    b.ToTable("version_bump_log", (string)null);
                });

            // The entity maps to version_policies with a Guid key generated on add. PolicyJson
            // holds the policy body as required unbounded text, and WorkUnitId is optional.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionPolicyEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("PolicyJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("policy_json");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("WorkUnitId")
                        .HasMaxLength(384)
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id");

                    b.HasKey("Id");

                    // The unique index covers TenantId and WorkUnitId, and WorkUnitId may be null.
                    // SQLite treats nulls as distinct in unique indexes, so one tenant can hold
                    // several rows with a null WorkUnitId, but only one row for each non-null work
                    // unit.
                    b.HasIndex("TenantId", "WorkUnitId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_policies_tenant_work_unit");

                    b.ToTable("version_policies", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionRuleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("BumpLevel")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("bump_level");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<bool>("LineSpawn")
                        .HasColumnType("INTEGER")
                        .HasColumnName("line_spawn");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    b.Property<string>("StageTransition")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("stage_transition");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // ix_version_rules_tenant_source_type permits one rule per tenant, source and
                    // content type. A second rule for the same triple fails on insert, so changing
                    // a rule means updating its row.
                    b.HasIndex("TenantId", "Source", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_rules_tenant_source_type");

                    b.ToTable("version_rules", (string)null);
                });

            // The entity maps to Events and keeps property names as column names. Its key is a
            // string Id of up to 50 characters with no value generation, and EventData is required
            // unbounded text.
            modelBuilder.Entity("ValraVan.Storage.EfCore.EventEnvelopeEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("AggregateId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("AggregateType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("AggregateVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EventData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT");

                    // SchemaVersion defaults to 1 in the database. An envelope saved with
                    // SchemaVersion 0 is stored as 1, because EF Core leaves int's default out of
                    // the INSERT.
                    b.Property<int>("SchemaVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<DateTime>("StoredAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AggregateId");

                    b.HasIndex("EventType");

                    b.HasIndex("StoredAt");

                    // This unique index stores each version of an aggregate only once. Appending
                    // version 3 for aggregate a when a version 3 row already exists fails, so a
                    // second writer that started from the same earlier version cannot add a
                    // competing event. The three single-column indexes above are non-unique
                    // lookups by aggregate, event type and storage time.
                    b.HasIndex("AggregateId", "AggregateVersion")
                        .IsUnique();

                    b.ToTable("Events", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
