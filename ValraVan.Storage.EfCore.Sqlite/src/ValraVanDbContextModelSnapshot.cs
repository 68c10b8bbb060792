/*
 * Describes, for the SQLite provider, the full database shape that BuildModel hands to EF Core.
 * For each entity it gives the columns with their SQLite storage class, column name, nullability,
 * length and default, plus the primary key, the indexes and the table name. Entities are named by
 * string, so no entity class has to be loaded to read it. No relationships or foreign keys are
 * declared, so id columns such as ParentId, ExperienceId or LedgerId hold plain values that the
 * database does not check. The suppressed warnings are CS0219 for unused locals and CS0612/CS0618
 * for use of obsolete members.
 */
#pragma warning disable 219, 612, 618
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <summary>
    /// Ties this snapshot to ValraVanDbContext. EF's migration tooling compares the current model
    /// with this snapshot to work out the next migration.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::ValraVan.Storage.EfCore.ValraVanDbContext))]
    internal class ValraVanDbContextModelSnapshot : global::Microsoft.EntityFrameworkCore.Infrastructure.ModelSnapshot
    {
        /// <summary>
        /// Runs against an empty ModelBuilder and adds one table per Entity block. The model it
        /// builds is compared with the model built from the current DbContext configuration, so a
        /// column, index or default changed here without a matching migration changes what the next
        /// diff produces.
        /// </summary>
        protected override void BuildModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 618
            // Records which EF Core release last wrote this model. The tooling reads this
            // annotation, but it creates nothing in the database.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.9");

            // Inbox rows are keyed by a Guid. They store their time values (CreatedAt,
            // LockedUntil, ProcessedAt, RetryAfter) as long integers rather than DateTime text, so
            // comparisons on them are numeric; the unit is whatever the writing code uses. No
            // HasColumnName is set in this block, so every column name equals its property name.
            modelBuilder.Entity("Dispatch.IO.InboxEntry", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key with no SQL default means EF assigns a new
                    // value on the client when the entity is added with Guid.Empty. SQLite stores
                    // it as TEXT, so ordering by Id is textual and does not follow insertion
                    // order.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    // The unique index further down means a second row with the same key fails on
                    // insert with a unique-constraint error, so a repeated key is refused by the
                    // database instead of being stored twice. Like every HasMaxLength in this
                    // model, the 512 limit is model metadata: SQLite does not enforce lengths on
                    // TEXT columns.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    // Nullable, so a row that was never locked stores NULL here. In SQL a
                    // comparison such as LockedUntil < x is neither true nor false for NULL, so
                    // any query that treats unlocked rows as available has to test IS NULL
                    // separately.
                    b.Property<long?>("LockedUntil")
                        .HasColumnType("INTEGER");

                    // MaxRetries and RetryCount are both NOT NULL ints, so an entry inserted
                    // without setting them stores 0 for each.
                    b.Property<int>("MaxRetries")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Metadata is optional here, while MessageType and Payload are required. An
                    // insert with a null MessageType or Payload fails the NOT NULL constraint.
                    b.Property<string>("Metadata")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    // Raw bytes in a BLOB column that may not be NULL. A zero-length array is not
                    // NULL, so an empty payload can still be saved.
                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long?>("ProcessedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    // Status is an integer column. The pending index below leads with it, so
                    // queries that filter on the exact integer values the code writes are the ones
                    // that can seek into that index.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Giving the index an explicit name ties migrations to that name. Changing the
                    // name here without a matching migration makes the next diff drop the index
                    // and create it again.
                    b.HasIndex("IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_InboxEntries_IdempotencyKey");

                    // Column order decides which queries this index serves. A query that filters
                    // on Status (and optionally RetryCount) and sorts by CreatedAt can read rows
                    // straight from it. A query filtering only on RetryCount or CreatedAt cannot
                    // seek into it, because Status is the leftmost column.
                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_InboxEntries_Pending");

                    // The null second argument is the schema. SQLite has no schemas, so the table
                    // is simply InboxEntries.
                    b.ToTable("InboxEntries", (string)null);
                });

            // Outbox rows follow the same layout as inbox rows, with integer time values and
            // PascalCase column names. They add delivery fields: the destinations, the gateways
            // already dispatched to, an optional ordering key with a sequence number, and an
            // optional maximum age.
            modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    // Required with no default, so every insert must supply a non-null
                    // Destinations string. Its internal format is decided by the writing code, not
                    // by EF.
                    b.Property<string>("Destinations")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DispatchedAt stays NULL until the writing code sets it. The database never
                    // fills it in on its own.
                    b.Property<long?>("DispatchedAt")
                        .HasColumnType("INTEGER");

                    // Required, with a raw SQL default of '[]'. When the property is null on
                    // insert, EF leaves the column out and SQLite writes the two-character text
                    // [], an empty JSON array. Any non-null string, even an empty one, is sent as
                    // given and the default does not apply.
                    b.Property<string>("DispatchedGateways")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("'[]'");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    // LockedUntil and RetryAfter are nullable integers here, as in the inbox, so
                    // queries must handle NULL separately from numeric comparisons.
                    b.Property<long?>("LockedUntil")
                        .HasColumnType("INTEGER");

                    // Nullable, so NULL and 0 are distinct stored states. The unit is the
                    // writer's, like the other integer time values in this block.
                    b.Property<long?>("MaxAge")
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

                    // Optional and limited to 256 in the model. Entries without an ordering key
                    // store NULL, and the ordering index below places them together.
                    b.Property<string>("OrderingKey")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    // The database default is 0. Because 0 is also the CLR default of long, EF
                    // treats an unset value and an explicit 0 the same way: it omits the column
                    // and SQLite fills in 0, so the stored result is 0 either way. Any other
                    // number, such as 17, is written as given.
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0L);

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Indexing OrderingKey and then Sequence lets the rows of one ordering key be
                    // read in Sequence order without a separate sort. SQLite sorts NULL keys
                    // first, so entries with no ordering key gather at the start of the index.
                    b.HasIndex("OrderingKey", "Sequence")
                        .HasDatabaseName("IX_OutboxEntries_Ordering");

                    // This is the inbox pending index with Sequence added as the last column. Rows
                    // with equal Status, RetryCount and CreatedAt come out ordered by Sequence,
                    // which gives a stable order when timestamps tie.
                    b.HasIndex("Status", "RetryCount", "CreatedAt", "Sequence")
                        .HasDatabaseName("IX_OutboxEntries_Pending");

                    b.ToTable("OutboxEntries", (string)null);
                });

            // Experience rows are keyed by a string id of up to 64 characters and use snake_case
            // column names set through HasColumnName. Several list-valued properties are stored as
            // JSON arrays in single TEXT columns rather than in child tables.
            modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
                {
                    // A string key with no ValueGeneratedOnAdd, so EF never makes up an id. The
                    // code must set Id before saving, and a second row with the same id fails as a
                    // primary-key violation.
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    // PrimitiveCollection stores the whole list in this one TEXT column as a JSON
                    // array; for example, a list holding "a" and "b" is saved as ["a","b"].
                    // IsRequired makes the column NOT NULL, so an empty list is saved as [] and a
                    // null list cannot be saved. The same holds for ChildIds, RelatedErrors,
                    // RelatedFiles, RelatedTools and Tags below.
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

                    // ChildIds lives inside the row as a JSON array, and ParentId lives in its own
                    // column. Nothing in the database keeps the two sides of such a link in step,
                    // so code that changes one has to update the other itself.
                    b.PrimitiveCollection<string>("ChildIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("child_ids");

                    b.Property<string>("CodeExample")
                        .HasColumnType("TEXT")
                        .HasColumnName("code_example");

                    // REAL is SQLite's 8-byte floating-point class, the same width as a .NET
                    // double, so the stored value round-trips to the same double.
                    b.Property<double>("ConfidenceScore")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence_score");

                    b.Property<string>("Context")
                        .HasColumnType("TEXT")
                        .HasColumnName("context");

                    // Contributors is required but mapped as a plain string, not a primitive
                    // collection. EF writes whatever text the property holds and adds no JSON
                    // framing of its own.
                    b.Property<string>("Contributors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("contributors");

                    // The SQLite provider writes DateTime values as text in a fixed year-first
                    // layout. String order therefore matches time order for values written by EF,
                    // which is what lets the UpdatedAt indexes below return rows in chronological
                    // order.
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

                    // EmbeddingId is nullable. It is stored independently of IsEmbedded, and the
                    // database does not require the two to agree.
                    b.Property<string>("EmbeddingId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_id");

                    // EntityKey is optional and indexed without a unique constraint, so many
                    // experiences can share one key. Rows with NULL EntityKey are still indexed.
                    b.Property<string>("EntityKey")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_key");

                    b.Property<string>("EventNarrative")
                        .HasColumnType("TEXT")
                        .HasColumnName("event_narrative");

                    // A bool is stored as the INTEGER 0 or 1. Setting IsDeleted changes this
                    // column only; the row itself stays in the table.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    // Stored as 0 or 1. The partial index below covers only rows where this is
                    // false, so setting it to true takes the row out of that index.
                    b.Property<bool>("IsEmbedded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_embedded");

                    // Nullable, so an experience that has never been recalled stores NULL rather
                    // than a placeholder date.
                    b.Property<DateTime?>("LastRecalledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_recalled_at");

                    // NegativeFeedbackCount, PositiveFeedbackCount and UsageCount are stored
                    // counters, not computed by the database. They change only when code writes
                    // them, and none of them is constrained to be non-negative.
                    b.Property<int>("NegativeFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("negative_feedback_count");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    // Nullable with the same 64-character limit as Id, so a top-level experience
                    // stores NULL here.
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

                    // ProjectContext is capped at 1024 characters in the model, the same as Title,
                    // while Problem, Solution and Description have no length set at all.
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

                    // SupersedesId is nullable and unchecked by the database, so it may hold an id
                    // that no row in this table has.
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

                    // Version is a plain INTEGER column. It is not marked as a concurrency token
                    // in this model, so EF adds no version check to its UPDATE statements; any
                    // increment or comparison is up to the writing code.
                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // Non-unique index for looking experiences up by EntityKey, so a lookup may
                    // return several rows.
                    b.HasIndex("EntityKey")
                        .HasDatabaseName("ix_experiences_entity_key");

                    // A partial index: it holds only rows whose is_embedded is false, so a scan
                    // for rows still waiting to be embedded reads just those rows, and the index
                    // shrinks as rows are marked embedded. The filter is raw SQL naming the
                    // column, so renaming is_embedded also requires editing this string. SQLite
                    // reads false as the integer 0.
                    b.HasIndex("IsEmbedded")
                        .HasDatabaseName("ix_experiences_unembedded")
                        .HasFilter("is_embedded = false");

                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_experiences_updated");

                    // Category first, then UpdatedAt, so listing one category ordered by update
                    // time can walk the index without a sort. Ordering the whole table by time
                    // uses the single-column index above instead.
                    b.HasIndex("Category", "UpdatedAt")
                        .HasDatabaseName("ix_experiences_category_updated");

                    // The table name is experiences. No schema applies, since SQLite has none.
                    b.ToTable("experiences", (string)null);
                });

            // Version ledgers are keyed by a string id of up to 128 characters. Each row holds
            // pending major, minor and patch counts, a prerelease counter, and stage and status
            // text for one line of one work unit within one tenant.
            modelBuilder.Entity("ValraVan.Domain.Aggregates.VersionLedger", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(128);

                    // BoundBranch, LastReleaseAnchorSha and SpawnedFromLine are nullable, so a
                    // ledger can exist before any of them is known.
                    b.Property<string>("BoundBranch")
                        .HasColumnType("TEXT")
                        .HasColumnName("bound_branch")
                        .HasMaxLength(256);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    // Required, with no database default, so a new ledger must be saved with some
                    // LastFinalized text, even if that text is empty.
                    b.Property<string>("LastFinalized")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized")
                        .HasMaxLength(64);

                    // The column name drops the property's Utc suffix. Raw SQL must use
                    // last_finalized_at, not last_finalized_at_utc.
                    b.Property<DateTime?>("LastFinalizedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized_at");

                    b.Property<string>("LastReleaseAnchorSha")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_release_anchor_sha")
                        .HasMaxLength(64);

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("line")
                        .HasMaxLength(64);

                    // PendingMajor, PendingMinor, PendingPatch and PreReleaseCounter are NOT NULL
                    // ints, so a ledger inserted without setting them stores 0 for each.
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
                        .HasColumnType("TEXT")
                        .HasColumnName("spawned_from_line")
                        .HasMaxLength(64);

                    // Stage and Status are short required strings of up to 16 characters. The
                    // database accepts any text here; which values are valid is decided by the
                    // writing code.
                    b.Property<string>("Stage")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("stage")
                        .HasMaxLength(16);

                    b.Property<bool>("Staged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("staged");

                    // Property Status maps to column line_status, not status, unlike AgentThread
                    // and Tenant. Raw SQL against this table must use line_status.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("line_status")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    // WorkUnitId has a limit of 384, larger than TenantId's 128, and the same 384
                    // is used for VersionPolicy.WorkUnitId.
                    b.Property<string>("WorkUnitId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id")
                        .HasMaxLength(384);

                    b.HasKey("Id");

                    // Unique across tenant, work unit and line, and all three columns are NOT
                    // NULL, so at most one ledger exists per line. For example, a second ledger
                    // for tenant t, work unit w and line main fails on insert even though its Id
                    // differs.
                    b.HasIndex("TenantId", "WorkUnitId", "Line")
                        .IsUnique()
                        .HasDatabaseName("ix_version_ledgers_work_unit_line");

                    b.ToTable("version_ledgers", (string)null);
                });

            // Agent threads are keyed by a string id of up to 64 characters. Besides the status
            // and activity time the indexes below use, they carry JSON-like text columns for
            // changes, config and stats.
            modelBuilder.Entity("ValraVan.Domain.Entities.AgentThread", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    // AgentSessionId and AgentType are required. The session id also leads one of
                    // the indexes below, so lookups by session can seek on it.
                    b.Property<string>("AgentSessionId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_session_id")
                        .HasMaxLength(256);

                    b.Property<string>("AgentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_type")
                        .HasMaxLength(128);

                    // Changes, Config and Stats are required TEXT values with no default, so every
                    // insert must supply them. Their format is decided by the writing code.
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

                    // The experience ids are stored as a JSON array in one NOT NULL column, so a
                    // thread with no links stores []. Because the array sits inside the row,
                    // SQLite cannot index the individual ids in it.
                    b.PrimitiveCollection<string>("LinkedExperienceIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("linked_experience_ids");

                    b.Property<string>("ProjectPath")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("project_path")
                        .HasMaxLength(1024);

                    b.Property<string>("Stats")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("stats");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status")
                        .HasMaxLength(32);

                    // SummarizedAt and Summary are both nullable and set independently. The
                    // database does not require one when the other is present.
                    b.Property<DateTime?>("SummarizedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("summarized_at");

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title")
                        .HasMaxLength(512);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // UpsertCount is a plain stored int. The database does not increment it;
                    // writers must do that themselves.
                    b.Property<int>("UpsertCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("upsert_count");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id")
                        .HasMaxLength(128);

                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // Serves lookups of the threads in one agent session, optionally narrowed by
                    // status.
                    b.HasIndex("AgentSessionId", "Status")
                        .HasDatabaseName("ix_agent_threads_session_status");

                    // Status first, then LastActivityAt, so a query for threads in one status
                    // ordered by, or bounded by, their last activity can use the index as it
                    // stands.
                    b.HasIndex("Status", "LastActivityAt")
                        .HasDatabaseName("ix_agent_threads_status_activity");

                    b.ToTable("agent_threads", (string)null);
                });

            // Conversation cache rows are keyed by a string id of up to 64 characters and store a
            // required value with an explicit expiry time and a TTL in seconds.
            modelBuilder.Entity("ValraVan.Domain.Entities.ConversationCache", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<int>("AccessCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("access_count");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_id")
                        .HasMaxLength(256);

                    b.Property<string>("ConversationId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("conversation_id")
                        .HasMaxLength(256);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("DataType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("data_type")
                        .HasMaxLength(64);

                    // ExpiresAt and TtlSeconds are stored independently. The database does not
                    // derive one from the other, so a writer that changes the TTL must also
                    // recompute ExpiresAt if they are to agree.
                    b.Property<DateTime>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    // Key is required and limited to 512 in the model. It is unique neither alone
                    // nor together with ConversationId.
                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("key")
                        .HasMaxLength(512);

                    // Nullable, so an entry that has never been read stores NULL here. AccessCount
                    // is NOT NULL and starts at whatever the insert supplies, 0 if left unset.
                    b.Property<DateTime?>("LastAccessedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_accessed_at");

                    // Metadata and Value are required TEXT, so even an entry with nothing to add
                    // must store some non-null string.
                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata");

                    // Priority here is an int, unlike InboxItem, where Priority is text, so
                    // ordering on it is numeric.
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

                    // Supports range scans on expiry, such as selecting all rows whose expires_at
                    // lies before a given time, without reading the whole table.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_conversation_caches_expires");

                    // Not unique, so two rows with the same conversation and key can exist side by
                    // side, and a lookup by this pair may return more than one row unless the
                    // writer prevents it.
                    b.HasIndex("ConversationId", "Key")
                        .HasDatabaseName("ix_conversation_caches_conv_key");

                    b.ToTable("conversation_caches", (string)null);
                });

            // Experience categories are keyed by a string id of up to 64 characters. They form a
            // tree through ParentId and carry display fields and a stored experience count.
            modelBuilder.Entity("ValraVan.Domain.Entities.ExperienceCategory", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    // Color and Icon are optional short strings. The database does not check their
                    // format.
                    b.Property<string>("Color")
                        .HasColumnType("TEXT")
                        .HasColumnName("color")
                        .HasMaxLength(16);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description")
                        .HasMaxLength(2000);

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("display_name")
                        .HasMaxLength(256);

                    // A stored count, not computed from the experiences table. It changes only
                    // when code writes it, so it can drift from the actual number of experiences
                    // in a category.
                    b.Property<int>("ExperienceCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("experience_count");

                    b.Property<string>("Icon")
                        .HasColumnType("TEXT")
                        .HasColumnName("icon")
                        .HasMaxLength(64);

                    // Stored as 0 or 1 and not part of any index, so filtering categories by
                    // IsActive reads every row.
                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name")
                        .HasMaxLength(256);

                    b.Property<string>("ParentId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_id")
                        .HasMaxLength(64);

                    // SortOrder is a NOT NULL int with no uniqueness, so two siblings can share a
                    // value. Their relative order is then not fixed by this column alone.
                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sort_order");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // Non-unique, so two categories can share a Name. A lookup by name may return
                    // several rows.
                    b.HasIndex("Name")
                        .HasDatabaseName("ix_experience_categories_name");

                    // Finds the children of a category without a scan. Rows with NULL ParentId,
                    // the roots, are indexed as well.
                    b.HasIndex("ParentId")
                        .HasDatabaseName("ix_experience_categories_parent");

                    b.ToTable("experience_categories", (string)null);
                });

            // Tenants have an Id key and, separately, a TenantId that is uniquely indexed, so a
            // tenant can be found by either. As far as the database is concerned, the two values
            // need not be equal.
            modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // DatabaseName, DatabaseRole, IdentityRealm and SecretNamespace are required
                    // strings, so a tenant row cannot be created until all four are known.
                    b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("database_name")
                        .HasMaxLength(256);

                    b.Property<string>("DatabaseRole")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("database_role")
                        .HasMaxLength(256);

                    b.Property<string>("IdentityRealm")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("identity_realm")
                        .HasMaxLength(256);

                    b.Property<string>("SecretNamespace")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("secret_namespace")
                        .HasMaxLength(256);

                    // Settings is required unbounded TEXT. Its structure is up to the writing
                    // code.
                    b.Property<string>("Settings")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("settings");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status")
                        .HasMaxLength(32);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("TenantName")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_name")
                        .HasMaxLength(256);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // Unique on TenantId, so a second tenant row with the same TenantId but a
                    // different Id fails on insert.
                    b.HasIndex("TenantId")
                        .IsUnique()
                        .HasDatabaseName("ix_tenants_tenant_id");

                    b.ToTable("tenants", (string)null);
                });

            // Webhook registrations are keyed by SourceId rather than by an Id column. As in the
            // inbox and outbox tables, no HasColumnName is set, so the column names equal the
            // property names.
            modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
                {
                    // A string key with no value generation, so the caller chooses the SourceId.
                    // Registering the same SourceId twice fails as a primary-key violation, even
                    // for different tenants.
                    b.Property<string>("SourceId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Algorithm, Secret and SignatureHeader are required. ApiKey, ApiKeyHeader,
                    // DeliveryIdHeader and TimestampHeader are optional, so a registration can
                    // exist without any of the optional headers.
                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Optional unbounded text. Its format is parsed by the code that reads it, not
                    // by the database.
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

                    // TimestampToleranceSec is a NOT NULL int, so a registration saved without
                    // setting it stores 0.
                    b.Property<int>("TimestampToleranceSec")
                        .HasColumnType("INTEGER");

                    // Nullable here while CreatedAt is not, so a registration that has never been
                    // updated stores NULL.
                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("SourceId");

                    // No explicit name, so EF's IX_<table>_<columns> convention names this index
                    // IX_WebhookRegistrations_TenantId.
                    b.HasIndex("TenantId");

                    b.ToTable("WebhookRegistrations", (string)null);
                });

            // Dead-letter rows are keyed by a string id of up to 50 characters. They keep the
            // original message text and type together with the failure reason, the attempt count
            // and how the entry was resolved.
            modelBuilder.Entity("ValraVan.Storage.EfCore.DeadLetterMessageEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(100);

                    b.Property<DateTime>("DeadLetteredAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExceptionDetails")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT")
                        .HasMaxLength(2000);

                    // MessageData is required TEXT, so the message body is kept as a string and
                    // not as bytes like the inbox Payload.
                    b.Property<string>("MessageData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    // MetadataJson and ExceptionDetails have no length limit. CorrelationId is
                    // limited to 100 and is not indexed.
                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT");

                    // Required and indexed below, but not unique, so the same original message can
                    // be dead-lettered more than once and a lookup by it may return several rows.
                    b.Property<string>("OriginalMessageId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<DateTime>("OriginalTimestamp")
                        .HasColumnType("TEXT");

                    // Reason, Resolution and Source are short required strings. Being TEXT, they
                    // compare by exact spelling, so the Reason and Resolution indexes group rows
                    // by the stored text.
                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(30);

                    b.Property<string>("Resolution")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    b.Property<string>("ResolutionNotes")
                        .HasColumnType("TEXT")
                        .HasMaxLength(2000);

                    // ResolvedAt is nullable and independent of Resolution. The database does not
                    // require a time once a resolution value is set.
                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20);

                    // TotalAttempts is a NOT NULL int, so it stores 0 when the writer does not set
                    // it.
                    b.Property<int>("TotalAttempts")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The indexes in this block have no explicit names, so their database names
                    // follow EF's IX_<table>_<columns> convention, for example
                    // IX_DeadLetterMessages_MessageType.
                    b.HasIndex("MessageType");

                    b.HasIndex("OriginalMessageId");

                    b.HasIndex("Reason");

                    b.HasIndex("Resolution");

                    // Resolution first, then DeadLetteredAt, so a query for entries in one
                    // resolution state ordered by when they were dead-lettered can use the index
                    // as it stands.
                    b.HasIndex("Resolution", "DeadLetteredAt");

                    b.ToTable("DeadLetterMessages", (string)null);
                });

            // Audit events are keyed by a string id of up to 32 characters with no value
            // generation, so the writer must supply it.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.AuditEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(32);

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("action")
                        .HasMaxLength(64);

                    // ActorId, ActorType, Action, Outcome and ResourceType are required. The
                    // session, source, tenant, resource id and client details are optional, so an
                    // event can be recorded without request context.
                    b.Property<string>("ActorId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_id")
                        .HasMaxLength(256);

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_type")
                        .HasMaxLength(32);

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    // Nullable, so an event without a measured duration stores NULL rather than 0.
                    b.Property<long?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    b.Property<string>("IpAddress")
                        .HasColumnType("TEXT")
                        .HasColumnName("ip_address")
                        .HasMaxLength(64);

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata_json");

                    b.Property<string>("Operation")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation")
                        .HasMaxLength(256);

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome")
                        .HasMaxLength(32);

                    b.Property<string>("ResourceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_id")
                        .HasMaxLength(512);

                    b.Property<string>("ResourceType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_type")
                        .HasMaxLength(128);

                    b.Property<string>("SessionId")
                        .HasColumnType("TEXT")
                        .HasColumnName("session_id")
                        .HasMaxLength(128);

                    b.Property<string>("Source")
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(256);

                    // TenantId is optional in this table, unlike in most others here. Events with
                    // no tenant are still placed in the tenant-and-time index, with NULL sorting
                    // first.
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("Timestamp")
                        .HasColumnType("TEXT")
                        .HasColumnName("timestamp");

                    b.Property<string>("UserAgent")
                        .HasColumnType("TEXT")
                        .HasColumnName("user_agent")
                        .HasMaxLength(512);

                    b.HasKey("Id");

                    // The three composite indexes each pair one filter column with Timestamp, so
                    // "by action", "by actor" and "by tenant" queries ordered or bounded by time
                    // can each use their own index.
                    b.HasIndex("Action", "Timestamp")
                        .HasDatabaseName("ix_audit_events_action_time");

                    b.HasIndex("ActorId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_actor_time");

                    b.HasIndex("TenantId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_tenant_time");

                    b.ToTable("audit_events", (string)null);
                });

            // Consent rule events are keyed by a string id of up to 32 characters. Each row
            // records one change with its actor, surface, tenant and time, and the optional rule
            // fields are stored as separate columns or as JSON in rule_json.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ConsentRuleEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(32);

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("actor")
                        .HasMaxLength(256);

                    b.Property<string>("Capability")
                        .HasColumnType("TEXT")
                        .HasColumnName("capability")
                        .HasMaxLength(512);

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type")
                        .HasMaxLength(32);

                    // Nullable, so a rule event without an expiry stores NULL here. The database
                    // does not compare it with OccurredAt.
                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<string>("Level")
                        .HasColumnType("TEXT")
                        .HasColumnName("level")
                        .HasMaxLength(32);

                    b.Property<DateTime>("OccurredAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("occurred_at");

                    // Operation is limited to 64 and OperationString to 512. They are separate
                    // columns that the database does not keep consistent.
                    b.Property<string>("Operation")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation")
                        .HasMaxLength(64);

                    b.Property<string>("OperationString")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_string")
                        .HasMaxLength(512);

                    b.Property<string>("PluginName")
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_name")
                        .HasMaxLength(256);

                    b.Property<string>("RuleJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(32);

                    b.Property<string>("Surface")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("surface")
                        .HasMaxLength(64);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.HasKey("Id");

                    // The actor-and-time and tenant-and-time indexes mirror the audit-event
                    // indexes, serving history queries for one actor or one tenant ordered by
                    // OccurredAt.
                    b.HasIndex("Actor", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_actor_time");

                    b.HasIndex("TenantId", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_tenant_time");

                    b.ToTable("consent_rule_events", (string)null);
                });

            // Event type overrides are keyed by a Guid and store one behavior string per tenant
            // and content type.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
                {
                    // Like the inbox Guid key, EF assigns a new Guid on the client when the entity
                    // is added with Guid.Empty.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Behavior")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("behavior")
                        .HasMaxLength(32);

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type")
                        .HasMaxLength(200);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // A unique pair with no explicit name, so it is called
                    // IX_inbox_event_type_overrides_TenantId_ContentType by EF's convention. A
                    // second override for the same tenant and content type fails on insert.
                    b.HasIndex("TenantId", "ContentType")
                        .IsUnique();

                    b.ToTable("inbox_event_type_overrides", (string)null);
                });

            // Keyed by ExperienceId alone, so each experience has at most one row here. Saving
            // again for the same id must be an update, because a second insert hits the primary
            // key.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
                {
                    b.Property<string>("ExperienceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id")
                        .HasMaxLength(64);

                    b.Property<DateTime>("ExtractedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extracted_at");

                    // Property PsoJson is stored in column pso, so raw SQL must use that shorter
                    // name.
                    b.Property<string>("PsoJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pso");

                    b.HasKey("ExperienceId");

                    b.ToTable("experience_pso", (string)null);
                });

            // Federation contracts are keyed by a string id of up to 128 characters. They store
            // the contract document between two parties with a validity window, a signing flag and
            // an int version.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationContractEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(128);

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("document");

                    // Stored as 0 or 1. Nothing in the database ties it to the content of
                    // Document.
                    b.Property<bool>("FullySigned")
                        .HasColumnType("INTEGER")
                        .HasColumnName("fully_signed");

                    b.Property<string>("PartyA")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("party_a")
                        .HasMaxLength(128);

                    b.Property<string>("PartyB")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("party_b")
                        .HasMaxLength(128);

                    b.Property<DateTime>("RecordedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("recorded_at");

                    // Both bounds are required. The database does not check that ValidFrom comes
                    // before ValidUntil.
                    b.Property<DateTime>("ValidFrom")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_from");

                    b.Property<DateTime>("ValidUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_until");

                    // Version here is an int, while Experience, AgentThread and VersionLedger use
                    // long. Changing this type is a column type change for the migration.
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // Separate indexes on PartyA and PartyB, since finding every contract
                    // involving a given party means matching either column, and one composite
                    // index could serve only the leading one.
                    b.HasIndex("PartyA");

                    b.HasIndex("PartyB");

                    b.ToTable("federation_contracts", (string)null);
                });

            // Federation peers are keyed by Fingerprint, up to 128 characters. They store the
            // identity document and signature public key as BLOBs, together with trust and
            // revocation fields.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationPeerEntity", b =>
                {
                    b.Property<string>("Fingerprint")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    // Generation is a NOT NULL int and stores 0 when left unset.
                    b.Property<int>("Generation")
                        .HasColumnType("INTEGER");

                    // IdentityDocument and SignaturePublicKey are required byte arrays in BLOB
                    // columns. A zero-length array is still accepted, since it is not NULL.
                    b.Property<byte[]>("IdentityDocument")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<bool>("IsTrusted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Label")
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    // RevokedAt and RevokedReason are nullable and independent of IsTrusted. The
                    // database allows any combination of them.
                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("RevokedReason")
                        .HasColumnType("TEXT")
                        .HasMaxLength(500);

                    b.Property<byte[]>("SignaturePublicKey")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("TrustedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Fingerprint");

                    // An index on a 0/1 column splits the rows into two groups, which helps when
                    // listing only the trusted or only the untrusted peers.
                    b.HasIndex("IsTrusted");

                    b.ToTable("federation_peers", (string)null);
                });

            // Focus attachments have no surrogate id. They are identified by tenant, focus key and
            // name together, and they store their content as text with a content type and a byte
            // size.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusAttachmentEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("FocusKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_key")
                        .HasMaxLength(200);

                    b.Property<string>("Name")
                        .HasColumnType("TEXT")
                        .HasColumnName("name")
                        .HasMaxLength(200);

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by")
                        .HasMaxLength(128);

                    // SizeBytes is stored as given. The database does not compute it from Content.
                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size_bytes");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at_utc");

                    // A composite primary key in this order gives one attachment per name within a
                    // focus key within a tenant. For example, saving name notes twice for the same
                    // tenant and focus key conflicts, while the same name under another focus key
                    // is a separate row.
                    b.HasKey("TenantId", "FocusKey", "Name");

                    // Lists the attachments of one focus. It covers the first two key columns, so
                    // the same lookups could also seek on the primary key.
                    b.HasIndex("TenantId", "FocusKey")
                        .HasDatabaseName("idx_focus_attachments_focus");

                    b.ToTable("focus_attachments", (string)null);
                });

            // Focus snapshots are keyed by a string id of up to 36 characters. Each stores the
            // committed focus state as JSON text columns, with an optional parent snapshot id that
            // links snapshots into chains.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
                {
                    b.Property<string>("SnapshotId")
                        .HasColumnType("TEXT")
                        .HasColumnName("snapshot_id")
                        .HasMaxLength(36);

                    // Several properties here carry a Json suffix that their column drops:
                    // AuditLogJson is audit_log, FocusDataJson is focus_data, MemoriesJson is
                    // memories, MetadataJson is metadata and TasksJson is tasks.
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

                    // A required JSON-array column, so a snapshot that references no experiences
                    // stores [].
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

                    // Property ParentSnapshotId maps to column parent_snapshot. NULL marks a
                    // snapshot with no parent.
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

                    // Descending on CommittedAt, so "newest first" reads walk the index from its
                    // start.
                    b.HasIndex("CommittedAt")
                        .IsDescending()
                        .HasDatabaseName("idx_focus_snapshots_committed");

                    // Non-unique, as many snapshots can share one focus key.
                    b.HasIndex("FocusKey")
                        .HasDatabaseName("idx_focus_snapshots_key");

                    // Indexing parent_snapshot finds the children of a snapshot without a scan.
                    // Following a chain from child to parent uses the primary key instead.
                    b.HasIndex("ParentSnapshotId")
                        .HasDatabaseName("idx_focus_snapshots_chain");

                    b.ToTable("focus_snapshots", (string)null);
                });

            // Holds triage settings as one JSON text per string id, with who last updated them and
            // when.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.HeartbeatTriageSettingsEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    // Required, so a settings row cannot be saved with null content.
                    b.Property<string>("SettingsJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("settings_json");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // UpdatedBy is optional, while UpdatedAt is required.
                    b.Property<string>("UpdatedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_by")
                        .HasMaxLength(256);

                    b.HasKey("Id");

                    b.ToTable("heartbeat_triage_settings", (string)null);
                });

            // Inbox activity rows are keyed by a Guid. Each records one action on an aggregate,
            // identified both by AggregateId and by AggregateKey, with its actor, source, time,
            // lifecycle sequence and JSON details.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxActivityEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("action")
                        .HasMaxLength(64);

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("actor")
                        .HasMaxLength(256);

                    b.Property<string>("ActorUserId")
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_user_id")
                        .HasMaxLength(128);

                    // A non-nullable Guid stored as TEXT, so every activity row refers to some
                    // aggregate id. Nothing in the database checks that the id exists.
                    b.Property<global::System.Guid>("AggregateId")
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_id");

                    b.Property<string>("AggregateKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key")
                        .HasMaxLength(256);

                    b.Property<DateTime>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    // Property DetailsJson is stored in column details and is required, so an
                    // activity with nothing to add must still store some text, for example {}.
                    b.Property<string>("DetailsJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("details");

                    // LifecycleSequence is a plain NOT NULL long with no default. The writer
                    // supplies it, and the database does not check it for uniqueness or order.
                    b.Property<long>("LifecycleSequence")
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.HasKey("Id");

                    // Looks up activity by tenant and aggregate key. It is not unique, so one key
                    // can have many activity rows.
                    b.HasIndex("TenantId", "AggregateKey")
                        .HasDatabaseName("ix_inbox_activity_key");

                    // Tenant, then aggregate id, then At, so one aggregate's timeline can be read
                    // in time order straight from the index.
                    b.HasIndex("TenantId", "AggregateId", "At")
                        .HasDatabaseName("ix_inbox_activity_timeline");

                    b.ToTable("inbox_activity", (string)null);
                });

            // Inbox items are keyed by a Guid. This table carries several database defaults and
            // partial unique indexes, so what a row looks like after insert depends on which
            // properties the code leaves at their CLR defaults.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxItemEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime?>("AckedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_at");

                    b.Property<string>("AckedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_by")
                        .HasMaxLength(128);

                    b.Property<string>("AggregateKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key")
                        .HasMaxLength(256);

                    // ApproverTargets and CanonicalTags are required JSON-array columns, so they
                    // store [] when empty. RelatedItemIds, SecurityFlags and Tags further down are
                    // optional and store NULL when the list is null.
                    b.PrimitiveCollection<string>("ApproverTargets")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets");

                    b.PrimitiveCollection<string>("CanonicalTags")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("canonical_tags");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT")
                        .HasColumnName("category")
                        .HasMaxLength(128);

                    // ContentJson is required unbounded text. ContentType is required and limited
                    // to 64 characters.
                    b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_json");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type")
                        .HasMaxLength(64);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id")
                        .HasMaxLength(128);

                    // When the property holds default(DateTime) on insert, EF leaves the column
                    // out and SQLite's CURRENT_TIMESTAMP fills it with UTC text such as YYYY-MM-DD
                    // HH:MM:SS, which has no fractional part. Values EF writes itself use the
                    // provider's own text layout, so rows from the two paths can differ in
                    // precision.
                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("DeferredBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_by")
                        .HasMaxLength(128);

                    // DeferredUntil and DeferredBy are nullable and set independently of Status.
                    // The database does not check them against each other.
                    b.Property<DateTime?>("DeferredUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_until");

                    // The database default is 0, equal to the CLR default, so an unset and an
                    // explicit 0 both store 0.
                    b.Property<int>("EscalationLevel")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_level")
                        .HasDefaultValue(0);

                    // The database default is 7200. EF omits the column when the property is 0,
                    // its CLR default, so an item inserted with 0 ends up with 7200, and any other
                    // value, such as 60, is stored as given.
                    b.Property<int>("EscalationTtlSec")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_ttl_sec")
                        .HasDefaultValue(7200);

                    // A nullable Guid stored as TEXT. NULL means no linked experience.
                    b.Property<global::System.Guid?>("ExperienceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    // Nullable, and it is the column of the escalation index below, so items
                    // without an expiry are still indexed but sort before any time.
                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<DateTime?>("LastReconciledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_reconciled_at");

                    // The database default is 0L, equal to the CLR default, so the stored value is
                    // 0 unless the writer sets another number.
                    b.Property<long>("LifecycleSequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence")
                        .HasDefaultValue(0L);

                    // The database default is 1. Because 0 is the CLR default, an item inserted
                    // with OccurrenceCount 0 is stored as 1, while 2 or more is stored as given.
                    // Later updates write the property value directly.
                    b.Property<int>("OccurrenceCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("occurrence_count")
                        .HasDefaultValue(1);

                    // Property OperationParametersJson is stored in column operation_parameters.
                    b.Property<string>("OperationParametersJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_parameters");

                    // Nullable. When set, it takes the item out of the aggregate index and puts it
                    // into the children index below.
                    b.Property<global::System.Guid?>("ParentItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_item_id");

                    b.Property<string>("PresentedJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("presented_json");

                    // The database default is 0, the same as the CLR default. The
                    // presenter-version index below includes this column.
                    b.Property<int>("PresenterVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("presenter_version")
                        .HasDefaultValue(0);

                    // The database default is medium. For a string the sentinel is null, so
                    // leaving Priority null on insert stores medium, while any set string,
                    // including an empty one, is written unchanged. Being TEXT, it sorts
                    // alphabetically in the active index, for example high, low, medium.
                    b.Property<string>("Priority")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("priority")
                        .HasMaxLength(16)
                        .HasDefaultValue("medium");

                    // Not required, so a null list is stored as NULL and an empty list as [].
                    b.PrimitiveCollection<string>("RelatedItemIds")
                        .HasColumnType("TEXT")
                        .HasColumnName("related_item_ids");

                    b.Property<DateTime?>("RemoteUpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_updated_at");

                    // RemoteVersion and RemoteUpdatedAt are nullable and set independently. The
                    // database does not derive one from the other.
                    b.Property<string>("RemoteVersion")
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_version")
                        .HasMaxLength(256);

                    b.Property<string>("ReopenReason")
                        .HasColumnType("TEXT")
                        .HasColumnName("reopen_reason")
                        .HasMaxLength(2000);

                    b.Property<string>("ReopenedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("reopened_by")
                        .HasMaxLength(128);

                    b.Property<string>("Resolution")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution")
                        .HasMaxLength(32);

                    b.Property<string>("ResolutionNote")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_note")
                        .HasMaxLength(2000);

                    b.Property<string>("ResolutionNotes")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_notes")
                        .HasMaxLength(2000);

                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_at");

                    b.Property<string>("ResolvedBy")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_by")
                        .HasMaxLength(128);

                    b.PrimitiveCollection<string>("SecurityFlags")
                        .HasColumnType("TEXT")
                        .HasColumnName("security_flags");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    // Optional. When present it takes part in the dedup index below, together with
                    // tenant and source.
                    b.Property<string>("SourceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_id")
                        .HasMaxLength(512);

                    b.Property<string>("SourceUrl")
                        .HasColumnType("TEXT")
                        .HasColumnName("source_url")
                        .HasMaxLength(2048);

                    // The database default is pending, so leaving Status null on insert puts the
                    // item inside the escalation index filter. That filter compares exact
                    // lowercase text, so a status stored with different case, such as Pending,
                    // falls outside the index.
                    b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("status")
                        .HasMaxLength(32)
                        .HasDefaultValue("pending");

                    b.Property<string>("SuggestedAction")
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_action")
                        .HasMaxLength(64);

                    b.Property<string>("SuggestedOperation")
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_operation")
                        .HasMaxLength(128);

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary")
                        .HasMaxLength(2000);

                    b.PrimitiveCollection<string>("Tags")
                        .HasColumnType("TEXT")
                        .HasColumnName("tags");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title")
                        .HasMaxLength(500);

                    b.Property<string>("UnitOfWork")
                        .HasColumnType("TEXT")
                        .HasColumnName("unit_of_work")
                        .HasMaxLength(256);

                    // The CURRENT_TIMESTAMP default applies only on insert. On later updates EF
                    // writes whatever the property holds, so the column does not refresh itself.
                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id")
                        .HasMaxLength(128);

                    // WorkflowInstanceId and WorkflowStepInstanceId are nullable Guids that the
                    // database does not check against any other table.
                    b.Property<global::System.Guid?>("WorkflowInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_instance_id");

                    b.Property<global::System.Guid?>("WorkflowStepInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_step_instance_id");

                    b.HasKey("Id");

                    // A partial index on expires_at that holds only rows whose status is pending
                    // or acknowledged, so a scan for open items past their expiry skips resolved
                    // rows entirely. The filter text names the column and the literal values, so
                    // renaming either means editing this string as well.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_inbox_escalation")
                        .HasFilter("status IN ('pending', 'acknowledged')");

                    // ContentType then PresenterVersion, so the items of one content type can be
                    // selected by a PresenterVersion range, for example all below a given number.
                    b.HasIndex("ContentType", "PresenterVersion")
                        .HasDatabaseName("ix_inbox_presenter_version");

                    // A partial index covering only child items, ordered by parent and then
                    // CreatedAt, so one parent's children can be read in creation order. Top-level
                    // items, with NULL parent_item_id, are not in it.
                    b.HasIndex("ParentItemId", "CreatedAt")
                        .HasDatabaseName("ix_inbox_children")
                        .HasFilter("parent_item_id IS NOT NULL");

                    // Unique only among top-level items that have an aggregate key. Two top-level
                    // items with the same tenant and key conflict on insert, while child items may
                    // repeat the key freely, and rows with no key are not indexed at all.
                    b.HasIndex("TenantId", "AggregateKey")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_aggregate")
                        .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");

                    // A non-unique partial index over items that name a unit of work, so grouping
                    // lookups by tenant and unit of work ignore rows that have none.
                    b.HasIndex("TenantId", "UnitOfWork")
                        .HasDatabaseName("ix_inbox_unit_of_work")
                        .HasFilter("unit_of_work IS NOT NULL");

                    // At most one item per tenant, source and source id. Rows with NULL source_id
                    // are left out, so items without a source id are never deduplicated by the
                    // database, and a repeated delivery carrying the same triple fails on insert.
                    b.HasIndex("TenantId", "Source", "SourceId")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_dedup")
                        .HasFilter("source_id IS NOT NULL");

                    // Tenant, user, status, priority, then CreatedAt, so one user's list filtered
                    // by status can be read ordered by the priority text and then by creation time
                    // without a sort.
                    b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                        .HasDatabaseName("ix_inbox_active");

                    b.ToTable("inbox_items", (string)null);
                });

            // Holds one status id per entity, keyed by tenant, adapter and entity id together,
            // with no surrogate id.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxLifecycleStatusEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("AdapterKey")
                        .HasColumnType("TEXT")
                        .HasColumnName("adapter_key")
                        .HasMaxLength(128);

                    b.Property<string>("EntityId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id")
                        .HasMaxLength(256);

                    b.Property<string>("StatusId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("status_id")
                        .HasMaxLength(128);

                    // A composite primary key, so writing a new status for an entity that already
                    // has one must update the row, because a second insert with the same three
                    // values conflicts.
                    b.HasKey("TenantId", "AdapterKey", "EntityId");

                    b.ToTable("inbox_lifecycle_status", (string)null);
                });

            // Inbox rules are keyed by a Guid. They store JSON lists of sources, content types and
            // approver targets, a title pattern, a correlation template, a priority and an enabled
            // flag per tenant.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // The default [] is given as a value rather than as SQL, but the effect on
                    // insert is the same as for DispatchedGateways: a null property stores [],
                    // while any set string is written as given.
                    b.Property<string>("ApproverTargetsJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets")
                        .HasDefaultValue("[]");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT")
                        .HasColumnName("category")
                        .HasMaxLength(200);

                    // ContentTypesJson and SourcesJson are required with no default, so every
                    // insert must supply them, even if only as [].
                    b.Property<string>("ContentTypesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_types");

                    // CorrelationTemplate and TitlePattern are required, so a rule of any type
                    // must store both strings.
                    b.Property<string>("CorrelationTemplate")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_template")
                        .HasMaxLength(400);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name")
                        .HasMaxLength(200);

                    // An int, so the tenant-and-priority index orders rules numerically.
                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    // The database default is Correlation, applied when the property is null on
                    // insert. The limit of 32 is model metadata only.
                    b.Property<string>("RuleType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_type")
                        .HasMaxLength(32)
                        .HasDefaultValue("Correlation");

                    b.Property<string>("SourcesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("sources");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("TitlePattern")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title_pattern");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // Property ViewFilterJson maps to view_filter and is nullable, unlike the
                    // other JSON columns in this table.
                    b.Property<string>("ViewFilterJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("view_filter");

                    b.HasKey("Id");

                    // The tenant-and-enabled and tenant-and-priority indexes have no explicit
                    // names, so EF names them IX_inbox_rules_TenantId_Enabled and
                    // IX_inbox_rules_TenantId_Priority.
                    b.HasIndex("TenantId", "Enabled");

                    b.HasIndex("TenantId", "Priority");

                    b.ToTable("inbox_rules", (string)null);
                });

            // Stores each version of a lifecycle scheme as a separate row of JSON, keyed by
            // tenant, scheme id and version number.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.LifecycleSchemeVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("SchemeId")
                        .HasColumnType("TEXT")
                        .HasColumnName("scheme_id")
                        .HasMaxLength(128);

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

                    // A composite key, so versions 1 and 2 of one scheme are separate rows, while
                    // writing version 2 again for the same tenant and scheme conflicts on insert.
                    b.HasKey("TenantId", "SchemeId", "Version");

                    b.ToTable("lifecycle_scheme_versions", (string)null);
                });

            // Stores versioned saga definitions as JSON per tenant and saga id, with a name, an
            // optional description and an active flag.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaDefinitionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("SagaId")
                        .HasColumnType("TEXT")
                        .HasColumnName("saga_id")
                        .HasMaxLength(128);

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    // Neither the key nor any index limits how many versions of one saga are
                    // active at the same time. That rule, if any, is left to the writer.
                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    b.Property<string>("Json")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("json");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name")
                        .HasMaxLength(256);

                    // A composite key of tenant, saga id and version, so each version of a saga is
                    // its own row, and a duplicate triple conflicts on insert.
                    b.HasKey("TenantId", "SagaId", "Version");

                    // A tenant-only index with an explicit name. It covers the leftmost column of
                    // the key, so tenant lookups can also seek on the key.
                    b.HasIndex("TenantId")
                        .HasDatabaseName("ix_saga_definitions_tenant");

                    b.ToTable("saga_definitions", (string)null);
                });

            // Silent events are keyed by a Guid. Each records a classified event for a tenant and
            // source, with optional category, urgency, reason and summary.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SilentEventEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Category")
                        .HasColumnType("TEXT")
                        .HasColumnName("category")
                        .HasMaxLength(128);

                    // ClassifiedAt is required and indexed both alone and at the end of the
                    // tenant-and-source index, so time-range queries work with or without a tenant
                    // filter.
                    b.Property<DateTime>("ClassifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("classified_at");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type")
                        .HasMaxLength(128);

                    b.Property<string>("Reason")
                        .HasColumnType("TEXT")
                        .HasColumnName("reason")
                        .HasMaxLength(1024);

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary")
                        .HasMaxLength(1024);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("Urgency")
                        .HasColumnType("TEXT")
                        .HasColumnName("urgency")
                        .HasMaxLength(32);

                    b.HasKey("Id");

                    b.HasIndex("ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_classified_at");

                    // Tenant, then source, then ClassifiedAt, so the events of one source within a
                    // tenant can be read in classification order.
                    b.HasIndex("TenantId", "Source", "ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_tenant_source_time");

                    b.ToTable("silent_events", (string)null);
                });

            // Holds one cursor row per origin string: the last offset and when it was written.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SyncCursorEntity", b =>
                {
                    b.Property<string>("Origin")
                        .HasColumnType("TEXT")
                        .HasColumnName("origin")
                        .HasMaxLength(128);

                    // The column name offset is also an SQL keyword. EF quotes identifiers in the
                    // SQL it generates, but hand-written SQL must quote it too.
                    b.Property<long>("Offset")
                        .HasColumnType("INTEGER")
                        .HasColumnName("offset");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // Keyed by Origin, so advancing a cursor means updating its existing row.
                    // Inserting the same origin again conflicts.
                    b.HasKey("Origin");

                    b.ToTable("sync_cursors", (string)null);
                });

            // Maps an alias string to a tenant id, with a creation time.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantAliasEntity", b =>
                {
                    b.Property<string>("Alias")
                        .HasColumnType("TEXT")
                        .HasColumnName("alias")
                        .HasMaxLength(128);

                    // Unlike the other timestamps here, this is a DateTimeOffset. Its text carries
                    // the offset, so string order is chronological only among values that share
                    // the same offset.
                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    // Each alias maps to exactly one tenant, but TenantId is not unique, so a
                    // tenant may have many aliases. There is no index on tenant_id, so finding the
                    // aliases of one tenant scans the table.
                    b.HasKey("Alias");

                    b.ToTable("tenant_aliases", (string)null);
                });

            // Stores one language code per tenant under a Guid key.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantLanguageEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("lang")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // Unique on TenantId, so a second language row for the same tenant fails on
                    // insert. Changing a tenant's language means updating the existing row.
                    b.HasIndex("TenantId")
                        .IsUnique();

                    b.ToTable("tenant_languages", (string)null);
                });

            // Tool definitions are keyed by a string id of up to 64 characters. They store a
            // pipeline as JSON, optional input and output schemas, an enabled flag and usage
            // figures.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ToolDefinitionEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("category")
                        .HasMaxLength(128);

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
                        .HasColumnType("TEXT")
                        .HasColumnName("name")
                        .HasMaxLength(256);

                    b.Property<string>("OutputSchemaJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("output_schema");

                    // Property PipelineJson maps to pipeline and is required. InputSchemaJson and
                    // OutputSchemaJson map to input_schema and output_schema and are optional.
                    b.Property<string>("PipelineJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pipeline");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // UsageCount and LastUsedAt are stored values that the database does not
                    // update on its own.
                    b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usage_count");

                    b.HasKey("Id");

                    // Enabled, then Name, so looking up enabled tools by name can seek directly.
                    b.HasIndex("Enabled", "Name")
                        .HasDatabaseName("ix_tool_definitions_enabled_name");

                    // Enabled, then Category, then UsageCount, so a listing of enabled tools in
                    // one category can be read in ascending usage order, or descending by walking
                    // the index backwards.
                    b.HasIndex("Enabled", "Category", "UsageCount")
                        .HasDatabaseName("ix_tool_definitions_list");

                    b.ToTable("tool_definitions", (string)null);
                });

            // Stores one language code per user within a tenant under a Guid key.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.UserLanguageEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("lang")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id")
                        .HasMaxLength(64);

                    b.HasKey("Id");

                    // Unique on tenant and user, so each user has at most one language row per
                    // tenant. The same user id under another tenant is a separate row.
                    b.HasIndex("TenantId", "UserId")
                        .IsUnique();

                    b.ToTable("user_languages", (string)null);
                });

            // Stores each version of a validation rule as JSON, keyed by tenant, rule code and
            // version, with the plugin key and a retired flag.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ValidationRuleVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("RuleCode")
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_code")
                        .HasMaxLength(128);

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_key")
                        .HasMaxLength(64);

                    // Retired is stored as 0 or 1. A retired version keeps its row and its place
                    // in the key, so its version number cannot be reused.
                    b.Property<bool>("Retired")
                        .HasColumnType("INTEGER")
                        .HasColumnName("retired");

                    b.Property<string>("RuleJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    b.HasKey("TenantId", "RuleCode", "Version");

                    // Called without the schema argument; this gives the same table with no
                    // schema, as in the other blocks.
                    b.ToTable("validation_rule_versions");
                });

            // Logs version bumps per ledger and line with an integer id. Two unique indexes make a
            // repeated bump fail on insert.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
                {
                    // A long key that EF leaves at 0 on insert, so SQLite assigns the next rowid.
                    // The id is known only after SaveChanges completes.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ClaimedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("claimed_at");

                    // ContentType, LedgerId, Line, RuleId and TenantId are required, and so is
                    // TriggerItemId, a non-nullable Guid. CorrelationId is the only optional field
                    // used by an index.
                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id")
                        .HasMaxLength(512);

                    b.Property<string>("LedgerId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("ledger_id")
                        .HasMaxLength(128);

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("line")
                        .HasMaxLength(64);

                    b.Property<string>("RuleId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_id")
                        .HasMaxLength(128);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<global::System.Guid>("TriggerItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("trigger_item_id");

                    b.HasKey("Id");

                    // Unique on ledger, correlation id and content type, but only for rows that
                    // have a correlation id. For example, two bumps for ledger L with the same
                    // correlation id and content type conflict, while rows without a correlation
                    // id are never checked against this index.
                    b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_semantic")
                        .HasFilter("correlation_id IS NOT NULL");

                    // Unique on ledger, line, trigger item and rule, so applying the same rule for
                    // the same trigger item to the same ledger line twice fails on the second
                    // insert, whatever the correlation id.
                    b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_trigger");

                    b.ToTable("version_bump_log", (string)null);
                });

            // Stores one policy as JSON per tenant and optional work unit under a Guid key.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionPolicyEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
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
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // Nullable, unlike VersionLedger.WorkUnitId, so a policy can be stored without
                    // a work unit.
                    b.Property<string>("WorkUnitId")
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id")
                        .HasMaxLength(384);

                    b.HasKey("Id");

                    // Unique on tenant and work unit, but SQLite treats NULLs as distinct in
                    // unique indexes. Two policies for tenant t with a NULL work unit therefore
                    // both insert, while two with work unit w conflict.
                    b.HasIndex("TenantId", "WorkUnitId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_policies_tenant_work_unit");

                    b.ToTable("version_policies", (string)null);
                });

            // Version rules are keyed by a Guid. Each maps a tenant, source and content type to a
            // bump level, with an optional stage transition and flags for enabling the rule and
            // spawning a line.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionRuleEntity", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("BumpLevel")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("bump_level")
                        .HasMaxLength(16);

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    // Enabled and LineSpawn are stored as 0 or 1. StageTransition is optional, so
                    // a rule may bump without changing stage.
                    b.Property<bool>("LineSpawn")
                        .HasColumnType("INTEGER")
                        .HasColumnName("line_spawn");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("StageTransition")
                        .HasColumnType("TEXT")
                        .HasColumnName("stage_transition")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    // Unique on tenant, source and content type, so each such combination has at
                    // most one rule, whether it is enabled or not.
                    b.HasIndex("TenantId", "Source", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_rules_tenant_source_type");

                    b.ToTable("version_rules", (string)null);
                });

            // Event envelopes are keyed by a string id of up to 50 characters. Each stores one
            // event's text payload with its aggregate id, type and version, a global sequence
            // number, an optional commit id and a schema version.
            modelBuilder.Entity("ValraVan.Storage.EfCore.EventEnvelopeEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT")
                        .HasMaxLength(50);

                    b.Property<string>("AggregateId")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(128);

                    b.Property<string>("AggregateType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    // AggregateVersion is required and, together with AggregateId, unique per the
                    // index below.
                    b.Property<long>("AggregateVersion")
                        .HasColumnType("INTEGER");

                    // Nullable, so events written without a commit id store NULL and sort first in
                    // the commit-and-sequence index.
                    b.Property<long?>("CommitId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EventData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasMaxLength(200);

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT");

                    // The database default is 1. Because 0 is the CLR default, an envelope
                    // inserted with SchemaVersion 0 is stored as 1, while 2 or more is stored as
                    // given.
                    b.Property<int>("SchemaVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    // Sequence has no value generation, so the writer must assign it. The unique
                    // index below rejects two events with the same number.
                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StoredAt")
                        .HasColumnType("TEXT");

                    // The column name is set to TenantId, which is the same as the property name.
                    // The column is nullable.
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasMaxLength(128)
                        .HasColumnName("TenantId");

                    b.HasKey("Id");

                    b.HasIndex("AggregateId");

                    b.HasIndex("EventType");

                    // Unique across the whole table, not per tenant or per aggregate, so Sequence
                    // values must be distinct across all events.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("StoredAt");

                    b.HasIndex("TenantId");

                    // Unique on aggregate id and version. If aggregate A is at version 5 and two
                    // writers both append version 6, the second insert fails with a
                    // unique-constraint error and nothing is written for it.
                    b.HasIndex("AggregateId", "AggregateVersion")
                        .IsUnique();

                    // CommitId, then Sequence, so the events of one commit can be read in sequence
                    // order.
                    b.HasIndex("CommitId", "Sequence");

                    // The table name is Events. Its columns keep their property names, like the
                    // inbox and outbox tables.
                    b.ToTable("Events", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
