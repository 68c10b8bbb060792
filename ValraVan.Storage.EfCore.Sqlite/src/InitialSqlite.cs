/*
 * Describes, with EF Core's fluent model builder, the SQLite schema that the InitialSqlite
 * migration targets. Each Entity call names a CLR type by string, lists its properties with a
 * SQLite storage class (TEXT, INTEGER, REAL or BLOB), sets a primary key, adds indexes and maps a
 * table. EF Core's migrations machinery calls BuildTargetModel to get this model and diffs it
 * against the model of a later migration, so every shape here must match what the database holds
 * once this migration has run. No relationship is configured anywhere, so id-like columns such as
 * parent_id carry no foreign-key constraint. Most entities set snake_case names with
 * HasColumnName; those that do not use the property name as the column name.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ValraVan.Storage.EfCore.Sqlite.Migrations;

/// <inheritdoc />
public partial class InitialSqlite : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // An annotation stored with the model as metadata. It creates no table, column or index,
        // and it takes no part in the schema the model describes.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.9");

        // Outbox entries pair a binary payload with retry and lock bookkeeping. No HasColumnName
        // is set, so every column is named exactly after its property. CreatedAt, DispatchedAt,
        // LockedUntil and RetryAfter are long values stored as INTEGER. They are not DateTime
        // values stored as TEXT like the timestamps elsewhere, so filters on them compare numbers.
        modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
            {
                // ValueGeneratedOnAdd on a Guid key makes EF Core create a new Guid when an entry
                // is added with Guid.Empty, and an Id that is already set is kept. SQLite has no
                // Guid type, so the value lives in a TEXT column.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                // Non-nullable long, so every row has a number here. An entry saved without
                // setting it stores 0, because no default is declared for this column.
                b.Property<long>("CreatedAt")
                    .HasColumnType("INTEGER");

                // Required and unbounded TEXT: the column is NOT NULL, so an insert with a null
                // Destinations string fails at the database.
                b.Property<string>("Destinations")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Nullable, unlike CreatedAt, so a row can hold NULL here. The same holds for
                // LockedUntil and RetryAfter below.
                b.Property<long?>("DispatchedAt")
                    .HasColumnType("INTEGER");

                // Required, with a SQL default of the literal '[]', an empty JSON array. Because
                // the property is ValueGeneratedOnAdd, EF leaves the column out of the INSERT
                // while the string still holds its CLR default of null, and SQLite writes '[]'
                // instead. A value that is set, even an empty string, is written as given.
                b.Property<string>("DispatchedGateways")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("'[]'");

                // Nullable, unbounded TEXT with no length limit in the model.
                b.Property<string>("LastError")
                    .HasColumnType("TEXT");

                b.Property<long?>("LockedUntil")
                    .HasColumnType("INTEGER");

                // MaxRetries and RetryCount are plain INTEGER columns with no default, so a new
                // entry stores whatever the object holds, which is 0 for an unset int.
                b.Property<int>("MaxRetries")
                    .HasColumnType("INTEGER");

                // HasMaxLength(256) is kept as model metadata, but the column type stays plain
                // TEXT, so SQLite itself accepts longer values. The same applies to every
                // HasMaxLength on a TEXT column in this model.
                b.Property<string>("MessageType")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // Nullable and capped at 4096 in the model only. This Metadata column is separate
                // from the JSON collections used by other tables.
                b.Property<string>("Metadata")
                    .HasMaxLength(4096)
                    .HasColumnType("TEXT");

                // byte[] maps to BLOB and is stored byte for byte. IsRequired makes the column NOT
                // NULL, so a null Payload is rejected on insert.
                b.Property<byte[]>("Payload")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<long?>("RetryAfter")
                    .HasColumnType("INTEGER");

                b.Property<int>("RetryCount")
                    .HasColumnType("INTEGER");

                // Status is an int stored as INTEGER here, while most other tables keep status as
                // bounded TEXT. The pending index below sorts by this number first.
                b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // A composite index ordered Status, RetryCount, CreatedAt. A query that filters on
                // Status, optionally also RetryCount, and orders by CreatedAt can seek on it. A
                // query that filters only on RetryCount or CreatedAt cannot seek, because Status
                // leads the key.
                b.HasIndex("Status", "RetryCount", "CreatedAt")
                    .HasDatabaseName("IX_OutboxEntries_Pending");

                // The null schema argument tells the builder there is no schema. SQLite has no
                // schemas, so only the table name OutboxEntries matters.
                b.ToTable("OutboxEntries", (string)null);
            });

        // Experience rows go to the experiences table, with a snake_case name set for every
        // property. Problem, solution, outcome and feedback counters sit on one row, alongside
        // embedding state, a soft-delete flag and six string lists stored as JSON text.
        modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
            {
                // A string key with no value generation, so EF Core will not invent it: callers
                // must set Id before saving. Inserting an id that already exists fails on the
                // primary key.
                b.Property<string>("Id")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                // PrimitiveCollection maps a string collection to one TEXT column holding a JSON
                // array; for example, two ids x and y are stored as ["x","y"]. IsRequired makes
                // the column NOT NULL, so the collection must exist, and an empty one is stored as
                // [].
                b.PrimitiveCollection<string>("AlternativeIds")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("alternative_ids");

                // Nullable, unbounded TEXT. This is an ordinary string and not a collection.
                b.Property<string>("Attribution")
                    .HasColumnType("TEXT")
                    .HasColumnName("attribution");

                // Required and capped at 256 in the model. The category/updated index below leads
                // with this column.
                b.Property<string>("Category")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT")
                    .HasColumnName("category");

                // A JSON array column, required like AlternativeIds. No relationship is
                // configured, so the ids inside it are not checked against any table.
                b.PrimitiveCollection<string>("ChildIds")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("child_ids");

                b.Property<string>("CodeExample")
                    .HasColumnType("TEXT")
                    .HasColumnName("code_example");

                // double maps to REAL, SQLite's 8-byte floating-point class, so the score keeps
                // double precision. No default is declared, so an unset score is stored as 0.
                b.Property<double>("ConfidenceScore")
                    .HasColumnType("REAL")
                    .HasColumnName("confidence_score");

                b.Property<string>("Context")
                    .HasColumnType("TEXT")
                    .HasColumnName("context");

                // Contributors is a plain required string, not a PrimitiveCollection, so whatever
                // text the domain writes is stored unchanged.
                b.Property<string>("Contributors")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("contributors");

                // DateTime maps to TEXT in SQLite, so the value is kept as formatted text.
                // Comparisons and index order on such columns follow string order, which matches
                // time order only while all values share one format.
                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                // A second, independent non-null timestamp column. Nothing in the schema ties it
                // to created_at, so the two can differ.
                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at_utc");

                // Required and capped at 256 in the model.
                b.Property<string>("CreatedBy")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT")
                    .HasColumnName("created_by");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("description");

                // Nullable and capped at 128. is_embedded is a separate flag, and nothing in the
                // schema links the two columns.
                b.Property<string>("EmbeddingId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("embedding_id");

                // Nullable and capped at 512. It is indexed below without uniqueness, so several
                // experiences may share one entity_key, and rows with NULL are indexed too.
                b.Property<string>("EntityKey")
                    .HasMaxLength(512)
                    .HasColumnType("TEXT")
                    .HasColumnName("entity_key");

                b.Property<string>("EventNarrative")
                    .HasColumnType("TEXT")
                    .HasColumnName("event_narrative");

                // bool maps to INTEGER holding 0 or 1. A row flagged as deleted stays in the
                // table, and the indexes below still include it.
                b.Property<bool>("IsDeleted")
                    .HasColumnType("INTEGER")
                    .HasColumnName("is_deleted");

                // Stored as 0 or 1. The partial index below keeps entries only for rows where this
                // flag is false.
                b.Property<bool>("IsEmbedded")
                    .HasColumnType("INTEGER")
                    .HasColumnName("is_embedded");

                // Nullable, so an experience never recalled holds NULL here.
                b.Property<DateTime?>("LastRecalledAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("last_recalled_at");

                // Negative and positive feedback counts are separate INTEGER columns with no
                // defaults and no range check, so the schema accepts any int, including negatives.
                b.Property<int>("NegativeFeedbackCount")
                    .HasColumnType("INTEGER")
                    .HasColumnName("negative_feedback_count");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("outcome");

                // Nullable, with the same 64 length as Id. No relationship is configured, so no
                // foreign-key constraint checks the value.
                b.Property<string>("ParentId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("parent_id");

                b.Property<int>("PositiveFeedbackCount")
                    .HasColumnType("INTEGER")
                    .HasColumnName("positive_feedback_count");

                // Problem, Solution and Outcome are required, unbounded TEXT columns, so each
                // insert must supply all three as non-null strings.
                b.Property<string>("Problem")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("problem");

                // Nullable and capped at 1024 in the model.
                b.Property<string>("ProjectContext")
                    .HasMaxLength(1024)
                    .HasColumnType("TEXT")
                    .HasColumnName("project_context");

                // RelatedErrors, RelatedFiles and RelatedTools are three required JSON-array
                // columns, each NOT NULL, with an empty list stored as [].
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

                // Nullable and 64 long like Id. It is a plain column with no constraint, the same
                // as parent_id.
                b.Property<string>("SupersedesId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("supersedes_id");

                // The tags JSON array is required here, whereas InboxItem's tags column below is
                // nullable.
                b.PrimitiveCollection<string>("Tags")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("tags");

                // Required and capped at 1024 in the model.
                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(1024)
                    .HasColumnType("TEXT")
                    .HasColumnName("title");

                // Non-null. It is indexed alone and also as the second column of the category
                // index.
                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                // A plain INTEGER with no default, so an unset count is stored as 0.
                b.Property<int>("UsageCount")
                    .HasColumnType("INTEGER")
                    .HasColumnName("usage_count");

                // Version is an ordinary INTEGER column: this model does not mark it as a
                // concurrency token, so EF does not add it to UPDATE conditions on its own
                // account.
                b.Property<long>("Version")
                    .HasColumnType("INTEGER")
                    .HasColumnName("version");

                b.HasKey("Id");

                b.HasIndex("EntityKey")
                    .HasDatabaseName("ix_experiences_entity_key");

                // A partial index: SQLite keeps entries only for rows that match is_embedded =
                // false, so the index shrinks as rows get embedded. A query can use it only when
                // its WHERE clause implies the same condition. The filter is raw SQL and names the
                // column, not the property.
                b.HasIndex("IsEmbedded")
                    .HasDatabaseName("ix_experiences_unembedded")
                    .HasFilter("is_embedded = false");

                // Serves queries that order or range on updated_at across all categories.
                b.HasIndex("UpdatedAt")
                    .HasDatabaseName("ix_experiences_updated");

                // Serves queries that name one category and then order or range on updated_at. The
                // single-column UpdatedAt index covers queries that name no category.
                b.HasIndex("Category", "UpdatedAt")
                    .HasDatabaseName("ix_experiences_category_updated");

                // The null schema means only the table name experiences applies, as for every
                // table here.
                b.ToTable("experiences", (string)null);
            });

        // Version ledgers hold per-line counters: pending major, minor and patch counts and a
        // pre-release counter, beside stage, status and finalization fields. The unique index
        // below allows one ledger per tenant, work unit and line.
        modelBuilder.Entity("ValraVan.Domain.Aggregates.VersionLedger", b =>
            {
                // A caller-supplied string key, capped at 128 in the model.
                b.Property<string>("Id")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                // Nullable, unlike line and work_unit_id, which are required.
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

                // Required and capped at 64 in the model, while LastFinalizedAtUtc beside it may
                // be NULL.
                b.Property<string>("LastFinalized")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("last_finalized");

                // The property ends in Utc, but the column is last_finalized_at; raw SQL must use
                // the column name.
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

                // The four counters are non-null INTEGER columns with no defaults or range checks,
                // so an unset counter is stored as 0 and a negative value is stored as given.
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

                // Nullable and capped at 64 like line, so a ledger without a source line stores
                // NULL here.
                b.Property<string>("SpawnedFromLine")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("spawned_from_line");

                // Required and capped at 16 in the model. Its values are free text as far as the
                // schema is concerned.
                b.Property<string>("Stage")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("TEXT")
                    .HasColumnName("stage");

                // A bool stored as 0 or 1, separate from the stage text above.
                b.Property<bool>("Staged")
                    .HasColumnType("INTEGER")
                    .HasColumnName("staged");

                // The property Status maps to the column line_status, not status, so raw SQL
                // against version_ledgers must use line_status.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("TEXT")
                    .HasColumnName("line_status");

                // Required, so every ledger belongs to a tenant. It leads the unique index below.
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

                // Required, with a model limit of 384, wider than most id columns here.
                b.Property<string>("WorkUnitId")
                    .IsRequired()
                    .HasMaxLength(384)
                    .HasColumnType("TEXT")
                    .HasColumnName("work_unit_id");

                b.HasKey("Id");

                // Unique across tenant_id, work_unit_id and line. A second ledger with the same
                // three values, for example (t1, w1, a) twice, fails with a constraint error,
                // while (t1, w1, b) beside it is allowed. All three columns are NOT NULL, so
                // SQLite's rule that NULLs never collide in a unique index does not apply.
                b.HasIndex("TenantId", "WorkUnitId", "Line")
                    .IsUnique()
                    .HasDatabaseName("ix_version_ledgers_work_unit_line");

                b.ToTable("version_ledgers", (string)null);
            });

        // Agent threads record a session's agent type, project path, status and activity times.
        // Changes, Config and Stats are held as required unbounded text, and linked experience ids
        // are kept as a JSON array.
        modelBuilder.Entity("ValraVan.Domain.Entities.AgentThread", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                // Required and capped at 256. It leads the session/status index below.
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

                // Changes, Config and Stats are required TEXT with no length limit. The schema
                // does not check their format.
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

                // Non-null. It is the second key column of the status/activity index, for scans in
                // last-activity order.
                b.Property<DateTime>("LastActivityAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("last_activity_at");

                // A JSON array of ids. No relationship is configured, so entries are not checked
                // against the experiences table.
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

                // Required text capped at 32. Both indexes below include it.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT")
                    .HasColumnName("status");

                // Nullable, so a thread not yet summarized holds NULL, with summary beside it also
                // nullable.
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

                // A plain INTEGER counter with no default, stored as 0 when unset.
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

                // Answers queries of the form "threads of this session in this status". Because
                // agent_session_id leads, it cannot seek by status alone.
                b.HasIndex("AgentSessionId", "Status")
                    .HasDatabaseName("ix_agent_threads_session_status");

                // Leads with status and then last_activity_at, for scans over all threads in one
                // status ordered or ranged by activity time.
                b.HasIndex("Status", "LastActivityAt")
                    .HasDatabaseName("ix_agent_threads_status_activity");

                b.ToTable("agent_threads", (string)null);
            });

        // The conversation cache stores keyed values per conversation and agent, with expiry, TTL,
        // priority and access tracking.
        modelBuilder.Entity("ValraVan.Domain.Entities.ConversationCache", b =>
            {
                // A caller-supplied string key, capped at 64 in the model.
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

                // Non-null. The expires index below lets a sweep find rows with expires_at before
                // a given time through a range seek.
                b.Property<DateTime>("ExpiresAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("expires_at");

                // The property Key maps to the column key and is required, capped at 512 in the
                // model.
                b.Property<string>("Key")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("TEXT")
                    .HasColumnName("key");

                b.Property<DateTime?>("LastAccessedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("last_accessed_at");

                // Required, unlike the nullable metadata columns in several other tables, so an
                // empty value must be written as a non-null string.
                b.Property<string>("Metadata")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("metadata");

                b.Property<int>("Priority")
                    .HasColumnType("INTEGER")
                    .HasColumnName("priority");

                // A plain INTEGER. The schema does not tie ttl_seconds to expires_at, so each
                // stores exactly what is written.
                b.Property<int>("TtlSeconds")
                    .HasColumnType("INTEGER")
                    .HasColumnName("ttl_seconds");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                // Required and unbounded, so a cached value of any length fits.
                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("value");

                b.HasKey("Id");

                b.HasIndex("ExpiresAt")
                    .HasDatabaseName("ix_conversation_caches_expires");

                // Not unique, so the schema allows more than one row with the same conversation_id
                // and key. A lookup by the pair can seek on it.
                b.HasIndex("ConversationId", "Key")
                    .HasDatabaseName("ix_conversation_caches_conv_key");

                b.ToTable("conversation_caches", (string)null);
            });

        // Experience categories hold display data (name, description, color, icon), ordering, an
        // active flag and a stored count, with an optional parent id.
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

                // Required and capped at 2000 in the model.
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

                // A stored INTEGER count with no default. Nothing in the schema keeps it in step
                // with the experiences table.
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

                // Nullable. It is indexed below, but no relationship is configured, so no foreign
                // key checks it.
                b.Property<string>("ParentId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("parent_id");

                // A plain INTEGER with no default, so categories saved without one share the value
                // 0.
                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER")
                    .HasColumnName("sort_order");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("Id");

                // Not unique, so two categories can carry the same name as far as the database is
                // concerned.
                b.HasIndex("Name")
                    .HasDatabaseName("ix_experience_categories_name");

                b.HasIndex("ParentId")
                    .HasDatabaseName("ix_experience_categories_parent");

                b.ToTable("experience_categories", (string)null);
            });

        // Tenants carry two identifiers: the primary key id and a separate required tenant_id,
        // which the unique index below keeps distinct. Database, role, realm and namespace names
        // sit beside JSON-like settings text.
        modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                // The four name columns here are each required and capped at 256 in the model.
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

                // Required and unbounded TEXT. The schema does not check its format.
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

                // Unique, so a second tenant row with an existing tenant_id fails on insert, even
                // when its id differs.
                b.HasIndex("TenantId")
                    .IsUnique()
                    .HasDatabaseName("ix_tenants_tenant_id");

                b.ToTable("tenants", (string)null);
            });

        // Webhook registrations are keyed by SourceId and hold signature, timestamp and API-key
        // header settings per source. No HasColumnName is set, so each column keeps its property
        // name.
        modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
            {
                // A string key with no value generation, so callers must supply SourceId, and a
                // duplicate fails on the primary key.
                b.Property<string>("SourceId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                // Required and capped at 32 in the model.
                b.Property<string>("Algorithm")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                // Nullable and unbounded. The schema stores it as text and does not parse it.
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

                // Required, so every registration must store a non-null Secret, capped at 512 in
                // the model.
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

                // A plain INTEGER with no default, so it is stored as 0 when unset.
                b.Property<int>("TimestampToleranceSec")
                    .HasColumnType("INTEGER");

                // Nullable here, while CreatedAt is non-null.
                b.Property<DateTime?>("UpdatedAt")
                    .HasColumnType("TEXT");

                b.HasKey("SourceId");

                // No HasDatabaseName is given, so EF Core's default index name applies: IX_ plus
                // the table name plus the column names, here IX_WebhookRegistrations_TenantId.
                b.HasIndex("TenantId");

                b.ToTable("WebhookRegistrations", (string)null);
            });

        // Dead-lettered messages keep the message data, type, original id and timestamp, the
        // reason, attempt count and resolution state. Columns keep their property names.
        modelBuilder.Entity("ValraVan.Storage.EfCore.DeadLetterMessageEntity", b =>
            {
                // A caller-supplied string key, capped at 50 in the model.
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

                // Required and unbounded TEXT holding the message data as given.
                b.Property<string>("MessageData")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("MessageType")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("MetadataJson")
                    .HasColumnType("TEXT");

                // Required. It is indexed without uniqueness, so the same original message may be
                // dead-lettered more than once.
                b.Property<string>("OriginalMessageId")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("OriginalTimestamp")
                    .HasColumnType("TEXT");

                // Reason, Resolution and Source are required short strings (30, 20 and 20 in the
                // model), each stored as TEXT.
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

                // Nullable, so an unresolved row holds NULL here.
                b.Property<DateTime?>("ResolvedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<int>("TotalAttempts")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // These unnamed indexes take EF's default names, for example
                // IX_DeadLetterMessages_MessageType.
                b.HasIndex("MessageType");

                b.HasIndex("OriginalMessageId");

                b.HasIndex("Reason");

                // Resolution is indexed alone, and also with DeadLetteredAt in the next index. The
                // composite one serves queries that filter on resolution and order or range on the
                // time.
                b.HasIndex("Resolution");

                b.HasIndex("Resolution", "DeadLetteredAt");

                b.ToTable("DeadLetterMessages", (string)null);
            });

        // Audit events log who did what to which resource, with the outcome and optional request
        // details. There are three indexes, each pairing one dimension with the event time.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.AuditEventEntity", b =>
            {
                // A caller-supplied string id, capped at 32 in the model.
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

                // Nullable long, so an event without a measured duration stores NULL rather than
                // 0.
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

                // Not required, unlike most tenant_id columns in this model, so an event may carry
                // no tenant. Rows with NULL tenant_id still enter the tenant/time index.
                b.Property<string>("TenantId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("tenant_id");

                // Non-null. It is the second column of all three indexes below.
                b.Property<DateTime>("Timestamp")
                    .HasColumnType("TEXT")
                    .HasColumnName("timestamp");

                b.Property<string>("UserAgent")
                    .HasMaxLength(512)
                    .HasColumnType("TEXT")
                    .HasColumnName("user_agent");

                b.HasKey("Id");

                // Action, actor and tenant each get an index with timestamp as the second column.
                // A query that filters on one of them and ranges over time can seek on the
                // matching index.
                b.HasIndex("Action", "Timestamp")
                    .HasDatabaseName("ix_audit_events_action_time");

                b.HasIndex("ActorId", "Timestamp")
                    .HasDatabaseName("ix_audit_events_actor_time");

                b.HasIndex("TenantId", "Timestamp")
                    .HasDatabaseName("ix_audit_events_tenant_time");

                b.ToTable("audit_events", (string)null);
            });

        // Consent rule events record rule changes per actor and tenant, with optional capability,
        // level, operation and plugin fields and the rule as JSON text.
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

                // Nullable, so an event with no expiry stores NULL here.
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

                // Operation (64) and OperationString (512) are two separate nullable columns.
                b.Property<string>("OperationString")
                    .HasMaxLength(512)
                    .HasColumnType("TEXT")
                    .HasColumnName("operation_string");

                b.Property<string>("PluginName")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT")
                    .HasColumnName("plugin_name");

                // Nullable and unbounded. The schema does not check it as JSON.
                b.Property<string>("RuleJson")
                    .HasColumnType("TEXT")
                    .HasColumnName("rule_json");

                b.Property<string>("Source")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT")
                    .HasColumnName("source");

                // Required and capped at 64, like the required actor and event_type columns.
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

                // Actor and tenant each get an index paired with occurred_at, for per-actor or
                // per-tenant time ranges.
                b.HasIndex("Actor", "OccurredAt")
                    .HasDatabaseName("ix_consent_rule_events_actor_time");

                b.HasIndex("TenantId", "OccurredAt")
                    .HasDatabaseName("ix_consent_rule_events_tenant_time");

                b.ToTable("consent_rule_events", (string)null);
            });

        // Event type overrides map a tenant and content type to a behavior string, stored in the
        // inbox_event_type_overrides table.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
            {
                // The Guid key is created by EF Core on add when it is Guid.Empty, and stored as
                // TEXT.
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

                // Unique with EF's default name,
                // IX_inbox_event_type_overrides_tenant_id_content_type, which is built from the
                // column names. It allows at most one override per tenant and content type, so a
                // second row with the same pair fails on insert.
                b.HasIndex("TenantId", "ContentType")
                    .IsUnique();

                b.ToTable("inbox_event_type_overrides", (string)null);
            });

        // Stores one JSON text row per experience id. The string key doubles as the row's
        // identity, and no relationship links it to the experiences table.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
            {
                b.Property<string>("ExperienceId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT")
                    .HasColumnName("experience_id");

                b.Property<DateTime>("ExtractedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("extracted_at");

                // The property PsoJson maps to the column pso, so raw SQL must use that name.
                b.Property<string>("PsoJson")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("pso");

                b.HasKey("ExperienceId");

                b.ToTable("experience_pso", (string)null);
            });

        // Focus attachments store named content under a tenant and focus key. The composite
        // primary key makes the name unique within that pair.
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

                // Required and unbounded TEXT, with a size_bytes column beside it that the schema
                // does not check against the content.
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

                // A long stored as INTEGER, so sizes beyond int range fit.
                b.Property<long>("SizeBytes")
                    .HasColumnType("INTEGER")
                    .HasColumnName("size_bytes");

                b.Property<DateTime?>("UpdatedAtUtc")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at_utc");

                // A composite primary key in the order tenant_id, focus_key, name. For example,
                // (t1, f1, a) and (t1, f1, b) coexist, while a second (t1, f1, a) fails on insert.
                b.HasKey("TenantId", "FocusKey", "Name");

                // A named index over tenant_id and focus_key, for listing the attachments of one
                // focus.
                b.HasIndex("TenantId", "FocusKey")
                    .HasDatabaseName("idx_focus_attachments_focus");

                b.ToTable("focus_attachments", (string)null);
            });

        // Focus snapshots store committed focus state as several JSON text columns, with an
        // optional parent snapshot id that links snapshots into a chain.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
            {
                // A caller-supplied string key, capped at 36 in the model.
                b.Property<string>("SnapshotId")
                    .HasMaxLength(36)
                    .HasColumnType("TEXT")
                    .HasColumnName("snapshot_id");

                // Several properties here drop the Json suffix in their column names: AuditLogJson
                // becomes audit_log, FocusDataJson focus_data, MemoriesJson memories, MetadataJson
                // metadata and TasksJson tasks.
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

                // A required JSON array of ids, stored as [] when empty. The ids are not checked
                // against experiences.
                b.PrimitiveCollection<string>("ExperienceIds")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("experience_ids");

                b.Property<string>("FocusDataJson")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("focus_data");

                // Required but without a model length limit, unlike focus_key in
                // focus_attachments, which is capped at 200.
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

                // The property ParentSnapshotId maps to the column parent_snapshot. It is
                // nullable, so the first snapshot of a chain can hold NULL, and no foreign key
                // checks it.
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

                // IsDescending declares the index key in descending order, so newest-first reads
                // on committed_at walk it from the front.
                b.HasIndex("CommittedAt")
                    .IsDescending()
                    .HasDatabaseName("idx_focus_snapshots_committed");

                b.HasIndex("FocusKey")
                    .HasDatabaseName("idx_focus_snapshots_key");

                // Lets a lookup find the snapshots whose parent_snapshot equals a given id without
                // scanning the table.
                b.HasIndex("ParentSnapshotId")
                    .HasDatabaseName("idx_focus_snapshots_chain");

                b.ToTable("focus_snapshots", (string)null);
            });

        // Inbox activity rows form a per-aggregate timeline: who did which action from which
        // source at what time, with details as JSON text and a lifecycle sequence number.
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

                // A Guid stored as TEXT with no value generation, so callers must set it. Only the
                // key Id is generated on add.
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

                // A non-null long with no default, stored as 0 when unset.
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

                // Non-unique, so many activity rows can share a tenant and aggregate key.
                b.HasIndex("TenantId", "AggregateKey")
                    .HasDatabaseName("ix_inbox_activity_key");

                // Orders rows by tenant, aggregate and then time, so one aggregate's timeline can
                // be read in at order through a single seek.
                b.HasIndex("TenantId", "AggregateId", "At")
                    .HasDatabaseName("ix_inbox_activity_timeline");

                b.ToTable("inbox_activity", (string)null);
            });

        // Inbox items carry the item content, status, priority and resolution fields, escalation
        // settings, source identifiers for deduplication, and optional workflow and parent links.
        // Several columns get database defaults, and filtered unique indexes enforce deduplication
        // and aggregation.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxItemEntity", b =>
            {
                // The Guid key is generated by EF Core on add when it is Guid.Empty.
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

                // Required, unlike the nullable Tags, RelatedItemIds and SecurityFlags collections
                // below, which may be NULL as well as [].
                b.PrimitiveCollection<string>("CanonicalTags")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("canonical_tags");

                b.Property<string>("Category")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("category");

                // Required and unbounded TEXT. ContentType beside it is required and capped at 64.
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

                // When CreatedAt still holds default(DateTime) at insert, EF leaves it out and
                // SQLite's CURRENT_TIMESTAMP fills in the current UTC time as YYYY-MM-DD HH:MM:SS
                // text. A value that is set is written instead.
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

                // A string collection stored as JSON text. It is not required, so the column may
                // be NULL.
                b.PrimitiveCollection<string>("EmbeddingVector")
                    .HasColumnType("TEXT")
                    .HasColumnName("embedding_vector");

                // The database default 0 equals int's CLR default, so leaving the value unset and
                // setting 0 both end as 0.
                b.Property<int>("EscalationLevel")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("escalation_level")
                    .HasDefaultValue(0);

                // With ValueGeneratedOnAdd, EF treats 0 as unset and leaves the column out, so the
                // database writes 7200. An explicit 0 on a new item is therefore stored as 7200,
                // while any other value, for example 60, is written as given.
                b.Property<int>("EscalationTtlSec")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("escalation_ttl_sec")
                    .HasDefaultValue(7200);

                // A nullable Guid stored as TEXT. No relationship is configured, so no foreign key
                // checks it.
                b.Property<Guid?>("ExperienceId")
                    .HasColumnType("TEXT")
                    .HasColumnName("experience_id");

                b.Property<DateTime?>("ExpiresAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("expires_at");

                b.Property<DateTime?>("LastReconciledAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("last_reconciled_at");

                // The default 0L matches long's CLR default, so a new item starts at 0 whether or
                // not the value is set.
                b.Property<long>("LifecycleSequence")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("lifecycle_sequence")
                    .HasDefaultValue(0L);

                // The default is 1, and EF treats 0 as unset: an item inserted with 0 or with the
                // value never set is stored with 1, while 3 is stored as 3.
                b.Property<int>("OccurrenceCount")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("occurrence_count")
                    .HasDefaultValue(1);

                b.Property<string>("OperationParametersJson")
                    .HasColumnType("TEXT")
                    .HasColumnName("operation_parameters");

                b.Property<Guid?>("ParentItemId")
                    .HasColumnType("TEXT")
                    .HasColumnName("parent_item_id");

                // Required, with the literal default medium. A null Priority at insert is left out
                // of the INSERT and becomes medium, while a set value is kept.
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

                // Resolution, ResolutionNote and ResolutionNotes are three separate nullable
                // columns, and the schema keeps them independent.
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

                // Nullable. Rows where it is NULL fall outside the dedup index, so they are never
                // deduplicated by it.
                b.Property<string>("SourceId")
                    .HasMaxLength(512)
                    .HasColumnType("TEXT")
                    .HasColumnName("source_id");

                b.Property<string>("SourceUrl")
                    .HasMaxLength(2048)
                    .HasColumnType("TEXT")
                    .HasColumnName("source_url");

                // Required, with the literal default pending applied when Status is null at
                // insert. The escalation index filter below refers to this column's values.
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

                // Filled with CURRENT_TIMESTAMP only on insert when the value is still the
                // default. Because the property is ValueGeneratedOnAdd, the database does nothing
                // on later updates.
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

                // A partial index over expires_at that holds only rows whose status is pending or
                // acknowledged. A query uses it only when its WHERE clause implies that condition,
                // for example status IN ('pending','acknowledged') AND expires_at < a given time.
                b.HasIndex("ExpiresAt")
                    .HasDatabaseName("ix_inbox_escalation")
                    .HasFilter("status IN ('pending', 'acknowledged')");

                // Unique only among rows with a non-null aggregate_key and a NULL parent_item_id,
                // so each tenant has at most one top-level item per key. For example, one
                // top-level (t1, k) and two child rows with (t1, k) may coexist, but a second
                // top-level (t1, k) is rejected.
                b.HasIndex("TenantId", "AggregateKey")
                    .IsUnique()
                    .HasDatabaseName("ix_inbox_aggregate")
                    .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");

                // A non-unique partial index over rows that have a unit_of_work, for listing a
                // tenant's items in one unit of work.
                b.HasIndex("TenantId", "UnitOfWork")
                    .HasDatabaseName("ix_inbox_unit_of_work")
                    .HasFilter("unit_of_work IS NOT NULL");

                // Unique per tenant over source and source_id, among rows that have a source_id. A
                // second item with (t1, s, 42) fails on insert, so a repeat from the same source
                // is refused by the database.
                b.HasIndex("TenantId", "Source", "SourceId")
                    .IsUnique()
                    .HasDatabaseName("ix_inbox_dedup")
                    .HasFilter("source_id IS NOT NULL");

                // Key order is tenant, user, status, priority, then created_at. A query that fixes
                // tenant, user and status can seek on it and read the rows ordered by priority and
                // then time.
                b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                    .HasDatabaseName("ix_inbox_active");

                b.ToTable("inbox_items", (string)null);
            });

        // Stores one status id per tenant, adapter key and entity id. The composite primary key
        // rejects a second row for the same triple.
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

        // Inbox rules hold per-tenant correlation or routing rules: content types and sources as
        // JSON text, a title pattern and correlation template, a priority, an enabled flag and
        // optional approver targets.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                // HasDefaultValue writes the literal [] into the column default. Because the
                // property is ValueGeneratedOnAdd, a null value at insert is left out and stored
                // as [].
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

                // ContentTypesJson and SourcesJson are required TEXT with no default, so each
                // insert must supply them as non-null strings.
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

                // An int priority here, unlike the TEXT priority of inbox items. It is indexed
                // with tenant_id below.
                b.Property<int>("Priority")
                    .HasColumnType("INTEGER")
                    .HasColumnName("priority");

                // Required, with the literal default Correlation applied when RuleType is null at
                // insert.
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

                // These two unnamed indexes get EF's default names built from column names:
                // IX_inbox_rules_tenant_id_enabled and IX_inbox_rules_tenant_id_priority.
                b.HasIndex("TenantId", "Enabled");

                b.HasIndex("TenantId", "Priority");

                b.ToTable("inbox_rules", (string)null);
            });

        // Lifecycle scheme versions keep every version of a tenant's scheme as its own row,
        // holding the scheme as JSON text.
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

                // The composite key includes version, so (t1, s, 1) and (t1, s, 2) coexist, while
                // a second (t1, s, 1) fails on insert.
                b.HasKey("TenantId", "SchemeId", "Version");

                b.ToTable("lifecycle_scheme_versions", (string)null);
            });

        // Saga definitions keep each version of a tenant's saga as a separate row, with a name, an
        // optional description, an active flag and the definition as JSON.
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

                // A bool stored as 0 or 1. The schema does not limit how many versions of one saga
                // are active at once.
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

                // Keyed by tenant, saga id and version, so versions stack as rows. The extra
                // tenant index serves queries that name only the tenant.
                b.HasKey("TenantId", "SagaId", "Version");

                b.HasIndex("TenantId")
                    .HasDatabaseName("ix_saga_definitions_tenant");

                b.ToTable("saga_definitions", (string)null);
            });

        // Saga events form an append log keyed by a sequence number, recording status changes of a
        // saga with JSON details.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaEventEntity", b =>
            {
                // A single-column INTEGER primary key is SQLite's rowid alias, so the database
                // assigns the next number on insert and EF reads it back after saving.
                b.Property<long>("Seq")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("seq");

                b.Property<DateTime>("At")
                    .HasColumnType("TEXT")
                    .HasColumnName("at");

                b.Property<string>("DetailsJson")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("details");

                b.Property<string>("SagaId")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("saga_id");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(48)
                    .HasColumnType("TEXT")
                    .HasColumnName("status");

                b.Property<string>("TenantId")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("tenant_id");

                b.HasKey("Seq");

                // Non-unique, for reading all events of one saga. Ordering by seq then follows
                // insertion order.
                b.HasIndex("SagaId")
                    .HasDatabaseName("ix_saga_events_saga_id");

                b.ToTable("saga_events", (string)null);
            });

        // Saga instances are keyed by saga id and hold the instance state as JSON text, with
        // status, optional session, error and completion time.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaInstanceEntity", b =>
            {
                b.Property<string>("SagaId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("saga_id");

                // Nullable, so a running instance holds NULL here.
                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("completed_at");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("created_at");

                b.Property<string>("Error")
                    .HasColumnType("TEXT")
                    .HasColumnName("error");

                b.Property<string>("InstanceJson")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("instance_json");

                b.Property<string>("Name")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT")
                    .HasColumnName("name");

                b.Property<string>("SessionId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("session_id");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(48)
                    .HasColumnType("TEXT")
                    .HasColumnName("status");

                b.Property<string>("TenantId")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT")
                    .HasColumnName("tenant_id");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("TEXT")
                    .HasColumnName("updated_at");

                b.HasKey("SagaId");

                // Created_at is indexed alone for time-ordered scans. Tenant/session and
                // tenant/status indexes serve per-tenant filtering.
                b.HasIndex("CreatedAt")
                    .HasDatabaseName("ix_saga_instances_created_at");

                b.HasIndex("TenantId", "SessionId")
                    .HasDatabaseName("ix_saga_instances_tenant_session");

                b.HasIndex("TenantId", "Status")
                    .HasDatabaseName("ix_saga_instances_tenant_status");

                b.ToTable("saga_instances", (string)null);
            });

        // Silent events record classified events per tenant and source, with optional category,
        // urgency, summary and reason.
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

                // Summary and Reason are nullable and capped at 1024 in the model.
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

                // Key order is tenant, source, then classified_at, for time ranges within one
                // tenant's source. The classified_at index above serves time ranges across all
                // tenants.
                b.HasIndex("TenantId", "Source", "ClassifiedAt")
                    .HasDatabaseName("ix_silent_events_tenant_source_time");

                b.ToTable("silent_events", (string)null);
            });

        // Tenant language keeps one language code per tenant under a generated Guid id.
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

                // Unique with EF's default name IX_tenant_languages_tenant_id, so a tenant has at
                // most one row, and a second insert for the same tenant fails.
                b.HasIndex("TenantId")
                    .IsUnique();

                b.ToTable("tenant_languages", (string)null);
            });

        // Tool definitions hold a tool's name, category, description, optional input and output
        // schemas, a required pipeline as JSON text, an enabled flag and usage tracking.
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

                // The properties InputSchemaJson, OutputSchemaJson and PipelineJson map to the
                // columns input_schema, output_schema and pipeline.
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

                // A plain INTEGER with no default. It is the last key column of the list index
                // below.
                b.Property<int>("UsageCount")
                    .HasColumnType("INTEGER")
                    .HasColumnName("usage_count");

                b.HasKey("Id");

                // Both indexes lead with enabled: one seeks by name among enabled or disabled
                // tools, the other orders within a category by usage_count.
                b.HasIndex("Enabled", "Name")
                    .HasDatabaseName("ix_tool_definitions_enabled_name");

                b.HasIndex("Enabled", "Category", "UsageCount")
                    .HasDatabaseName("ix_tool_definitions_list");

                b.ToTable("tool_definitions", (string)null);
            });

        // User language keeps one language code per tenant and user under a generated Guid id.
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

                // Unique on tenant_id and user_id, with EF's default name
                // IX_user_languages_tenant_id_user_id, so each user in a tenant has at most one
                // row.
                b.HasIndex("TenantId", "UserId")
                    .IsUnique();

                b.ToTable("user_languages", (string)null);
            });

        // Validation rule versions keep every version of a tenant's rule as a row, with a plugin
        // key, a retired flag and the rule as JSON text.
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

                // A bool stored as 0 or 1, so a retired version remains a row rather than being
                // removed by the schema.
                b.Property<bool>("Retired")
                    .HasColumnType("INTEGER")
                    .HasColumnName("retired");

                b.Property<string>("RuleJson")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasColumnName("rule_json");

                // The composite key lets versions of one rule code coexist, while a repeated
                // (tenant, rule_code, version) fails.
                b.HasKey("TenantId", "RuleCode", "Version");

                // Passing only the table name gives the same result as the null schema used
                // elsewhere.
                b.ToTable("validation_rule_versions");
            });

        // The version bump log records each bump claim against a ledger and line, along with the
        // rule and triggering item. Two unique indexes reject repeated claims.
        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
            {
                // A long INTEGER primary key, which SQLite assigns as the rowid on insert.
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

                // A Guid stored as TEXT that callers must set. It is part of the trigger
                // uniqueness index below.
                b.Property<Guid>("TriggerItemId")
                    .HasColumnType("TEXT")
                    .HasColumnName("trigger_item_id");

                b.HasKey("Id");

                // Unique among rows that have a correlation_id: at most one row per ledger,
                // correlation and content type. Rows with a NULL correlation_id are left out, so
                // only the trigger index constrains them.
                b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                    .IsUnique()
                    .HasDatabaseName("ix_version_bump_log_semantic")
                    .HasFilter("correlation_id IS NOT NULL");

                // Unique across four NOT NULL columns. For example, a second claim for the same
                // ledger, line, trigger item and rule fails on insert, while the same item under
                // another rule is allowed.
                b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                    .IsUnique()
                    .HasDatabaseName("ix_version_bump_log_trigger");

                b.ToTable("version_bump_log", (string)null);
            });

        // Version policies store a policy as JSON text per tenant and optional work unit.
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

                // Nullable, unlike work_unit_id in version_ledgers, where it is required.
                b.Property<string>("WorkUnitId")
                    .HasMaxLength(384)
                    .HasColumnType("TEXT")
                    .HasColumnName("work_unit_id");

                b.HasKey("Id");

                // SQLite treats NULLs as distinct in a unique index, so this index rejects a
                // repeated (tenant, work unit) pair only when work_unit_id is not NULL. Two rows
                // for one tenant with NULL work units both pass.
                b.HasIndex("TenantId", "WorkUnitId")
                    .IsUnique()
                    .HasDatabaseName("ix_version_policies_tenant_work_unit");

                b.ToTable("version_policies", (string)null);
            });

        // Version rules map a tenant, source and content type to a bump level, with an optional
        // stage transition, a line-spawn flag and an enabled flag.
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

                // Unique per tenant, source and content type, so at most one rule matches each
                // combination. A second rule for the same triple fails on insert.
                b.HasIndex("TenantId", "Source", "ContentType")
                    .IsUnique()
                    .HasDatabaseName("ix_version_rules_tenant_source_type");

                b.ToTable("version_rules", (string)null);
            });

        // The event envelope store (table Events) holds each aggregate's events with type, data,
        // metadata, schema version and store time. Columns keep their property names.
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

                // A long version number per aggregate. Together with AggregateId it forms the
                // unique index below.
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

                // The default is 1, and EF treats 0 as unset: an envelope inserted with
                // SchemaVersion 0 or with the value never set is stored with 1.
                b.Property<int>("SchemaVersion")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(1);

                b.Property<DateTime>("StoredAt")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Three single-column indexes with default names, such as IX_Events_AggregateId,
                // for lookups by aggregate, type or store time.
                b.HasIndex("AggregateId");

                b.HasIndex("EventType");

                b.HasIndex("StoredAt");

                // Unique on AggregateId and AggregateVersion. A second event with version 5 for
                // one aggregate fails on insert, so two writers appending the same version cannot
                // both succeed.
                b.HasIndex("AggregateId", "AggregateVersion")
                    .IsUnique();

                b.ToTable("Events", (string)null);
            });
#pragma warning restore 612, 618
    }
}
