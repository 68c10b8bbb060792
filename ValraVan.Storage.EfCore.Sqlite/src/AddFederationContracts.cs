/*
 * Adds the federation_contracts table to the SQLite database and declares the whole EF Core model
 * as it stands once that table exists. Up creates the table with a single-column text key and two
 * non-unique indexes on the party columns. Down drops the table, and SQLite removes its indexes
 * with it. BuildTargetModel leaves the database alone: it lists every entity with its column
 * types, keys, defaults and indexes, and its FederationContractEntity block must describe the same
 * columns that Up creates. EF Core runs Up or Down in Migration-id order and records the id in its
 * history table once the step succeeds.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ValraVanDbContext. The Migration id is
    /// the key EF Core records in its history table and sorts by when applying. Changing the id
    /// makes an already-migrated database see this step as not yet applied.
    /// </summary>
    [DbContext(typeof(ValraVanDbContext))]
    [Migration("20260819015937_AddFederationContracts")]
    public class AddFederationContracts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates nine columns, all NOT NULL and none with a database default, so every insert
            // must supply each value. DateTime values go into SQLite TEXT columns, and the bool
            // fully_signed goes into an INTEGER column holding 0 or 1. maxLength is recorded on
            // the operation, but SQLite does not enforce a length on TEXT. A 200-character party_a
            // is therefore stored as given unless the application rejects it first.
            migrationBuilder.CreateTable(
                name: "federation_contracts",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    document = table.Column<string>(type: "TEXT", nullable: false),
                    party_a = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    party_b = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    valid_from = table.Column<DateTime>(type: "TEXT", nullable: false),
                    valid_until = table.Column<DateTime>(type: "TEXT", nullable: false),
                    fully_signed = table.Column<bool>(type: "INTEGER", nullable: false),
                    recorded_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // id alone is the key, and version is not part of it. Two rows can never share
                    // an id, so a later version of the same contract needs a new id or must
                    // overwrite the existing row.
                    table.PrimaryKey("PK_federation_contracts", x => x.id);
                });

            // Non-unique, so one party may appear in any number of contracts. A party can sit in
            // either party_a or party_b, so finding every contract for one party means testing
            // both columns. With this index and the next one, each side of that OR can be answered
            // from an index instead of a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_federation_contracts_party_a",
                table: "federation_contracts",
                column: "party_a");

            // Matches the party_a index for the second party column. SQLite drops both indexes
            // along with the table, which is why Down has no DropIndex calls.
            migrationBuilder.CreateIndex(
                name: "IX_federation_contracts_party_b",
                table: "federation_contracts",
                column: "party_b");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by dropping the whole table. Every stored contract row is lost, and
            // applying the migration again afterwards produces an empty table.
            migrationBuilder.DropTable(
                name: "federation_contracts");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the EF Core product version as a model annotation. The schema does not depend
            // on it, and Up and Down never read it.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.9");

            // Each Entity block is keyed by the full type-name string, which must match the CLR
            // type exactly, case included. The blocks run in ordinal order of those strings, which
            // is why "ValraVan" sorts before "ValraVan". This entity sets no column names,
            // so its columns take the property names as written.
            modelBuilder.Entity("Dispatch.IO.InboxEntry", b =>
                {
                    // The key property. ValueGeneratedOnAdd on a Guid key makes EF Core assign a
                    // new Guid on the client when an entity is added with Guid.Empty, so the
                    // column needs no database default. An Id set by the caller is kept. The Guid
                    // is stored as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // In this entity, times are long values in INTEGER columns, not DateTime text
                    // as in the snake_case entities further down. Comparisons on CreatedAt,
                    // LockedUntil, RetryAfter and ProcessedAt are therefore numeric, and their
                    // unit is fixed by the code that writes them.
                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    // Required, and at most 512 characters in the model. With the unique index
                    // below, a second insert carrying an equal key fails with a constraint error
                    // instead of adding a row. This is how the table refuses to store the same
                    // inbound message twice.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    // LockedUntil, RetryAfter and ProcessedAt are nullable, and NULL means the
                    // value is not set. In SQL a comparison with NULL never matches, so a filter
                    // such as LockedUntil < now leaves out rows whose LockedUntil is NULL.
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

                    // Raw bytes in a BLOB column. IsRequired makes it NOT NULL, so an empty byte
                    // array is accepted but a null payload fails on save.
                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long?>("ProcessedAt")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("INTEGER");

                    // RetryCount and MaxRetries are plain ints with no default, so the model
                    // stores whatever the entity holds. Nothing at the database level stops
                    // RetryCount from passing MaxRetries.
                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    // Status is stored as an integer whose meaning is set by the code that writes
                    // it. Changing what a number stands for would change the meaning of rows
                    // already stored.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // Id is the single-column key. IdempotencyKey is unique only through the index
                    // below, not through the key.
                    b.HasKey("Id");

                    // The explicit name replaces the one EF Core would derive. Renaming it here
                    // changes the index name in the database the next time the model is diffed.
                    b.HasIndex("IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_InboxEntries_IdempotencyKey");

                    // A composite index for finding work. SQLite can seek on Status, or on Status
                    // and RetryCount, and then read rows in CreatedAt order. Only a leading prefix
                    // of the columns is usable, so a query that filters on RetryCount or CreatedAt
                    // without Status cannot seek on this index.
                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_InboxEntries_Pending");

                    // Maps to the PascalCase table InboxEntries. Because the properties have no
                    // explicit column names, the columns are PascalCase too, unlike most tables
                    // declared later.
                    b.ToTable("InboxEntries");
                });

            // Has the same retry columns as InboxEntry (Status, RetryCount, MaxRetries,
            // LockedUntil, RetryAfter) but no IdempotencyKey and no unique index. The database
            // therefore does not stop two equal outbound messages from being stored.
            modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("INTEGER");

                    // Required TEXT with no length limit. The format of the destination list
                    // inside it is left to the code that reads and writes it.
                    b.Property<string>("Destinations")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("DispatchedAt")
                        .HasColumnType("INTEGER");

                    // The default is raw SQL: the inner single quotes form a SQL string literal,
                    // so the column defaults to the two-character text []. With
                    // ValueGeneratedOnAdd, EF Core leaves the column out of the INSERT when the
                    // property is null, and the default applies. An empty string set in code is
                    // sent as is and stays empty.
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

                    // Id is the key. Its Guid is assigned on the client when it is still
                    // Guid.Empty, the same as in InboxEntry.
                    b.HasKey("Id");

                    // The same Status, RetryCount, CreatedAt layout as the inbox index, under its
                    // own name. The leading-prefix rule applies here in the same way.
                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_OutboxEntries_Pending");

                    b.ToTable("OutboxEntries");
                });

            // From here on, most entities map each property to an explicit snake_case column with
            // HasColumnName. Renaming only the CLR property keeps the column as it is, while
            // changing a HasColumnName value renames the column in the database.
            modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
                {
                    // A text key of at most 64 characters with no ValueGeneratedOnAdd, so the
                    // caller must supply every Id before insert.
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // PrimitiveCollection stores a list of strings as JSON in one TEXT column.
                    // IsRequired makes the column NOT NULL, so an empty list is saved as an empty
                    // JSON array, not NULL. ChildIds, RelatedErrors, RelatedFiles, RelatedTools
                    // and Tags use the same mapping.
                    b.PrimitiveCollection<string>("AlternativeIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("alternative_ids");

                    b.Property<string>("Attribution")
                        .HasColumnType("TEXT")
                        .HasColumnName("attribution");

                    // Required, and at most 256 characters in the model. It is also the leading
                    // column of the category-and-update index further down.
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

                    // A double stored in a REAL column with no range check, so any value the
                    // entity holds, including negatives, is accepted.
                    b.Property<double>("ConfidenceScore")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence_score");

                    b.Property<string>("Context")
                        .HasColumnType("TEXT")
                        .HasColumnName("context");

                    // Contributors is a plain required string, not a primitive collection. Its
                    // internal format is whatever the entity writes, and the database does not
                    // interpret it.
                    b.Property<string>("Contributors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("contributors");

                    // CreatedAt and CreatedAtUtc are separate required DateTime columns. The model
                    // does not link them, so each must be set on its own, and each is stored as
                    // TEXT.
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

                    // EmbeddingId is nullable and separate from the IsEmbedded flag. The model
                    // does not tie the two together, so a row can have either one without the
                    // other.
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

                    // IsDeleted is an ordinary INTEGER column holding 0 or 1. The model keeps
                    // deleted rows in the table, so any hiding of deleted rows happens in the
                    // queries that read it.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    b.Property<bool>("IsEmbedded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_embedded");

                    b.Property<DateTime?>("LastRecalledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_recalled_at");

                    // NegativeFeedbackCount, PositiveFeedbackCount and UsageCount are plain ints
                    // with no default. Each holds whatever count the entity carries when it is
                    // saved.
                    b.Property<int>("NegativeFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("negative_feedback_count");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    // ParentId and SupersedesId are nullable text of at most 64 characters, the
                    // same size as Id. No relationship is declared, so the database does not check
                    // that they name an existing experience.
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

                    // A long stored as INTEGER. No concurrency token is configured for it here, so
                    // EF Core does not add it to the WHERE clause of updates.
                    b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    // Non-unique, so several experiences may share an entity_key. Rows with a NULL
                    // entity_key are also stored in the index.
                    b.HasIndex("EntityKey")
                        .HasDatabaseName("ix_experiences_entity_key");

                    // A partial index that holds only rows whose is_embedded is false, so it
                    // shrinks as rows get embedded. SQLite uses it only when the query's WHERE
                    // clause implies the filter. The filter is SQL text and names the column, not
                    // the property.
                    b.HasIndex("IsEmbedded")
                        .HasDatabaseName("ix_experiences_unembedded")
                        .HasFilter("is_embedded = false");

                    // Supports ordering or range scans on updated_at across all categories.
                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_experiences_updated");

                    // Category comes first, so one category's experiences can be read in
                    // updated_at order straight from the index. A query on UpdatedAt alone falls
                    // back to the index above.
                    b.HasIndex("Category", "UpdatedAt")
                        .HasDatabaseName("ix_experiences_category_updated");

                    // The second argument is the schema, and null sets none.
                    b.ToTable("experiences", (string)null);
                });

            // One row per ledger, with a free-form text key of at most 128 characters. The unique
            // index below is what limits each tenant and work unit to one row per line.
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

                    // Required text of at most 64 characters. It is a separate value from
                    // LastFinalizedAtUtc, which may stay NULL.
                    b.Property<string>("LastFinalized")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized");

                    // The property LastFinalizedAtUtc maps to the column last_finalized_at. SQL
                    // written by hand must use the column name, which has no Utc suffix.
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

                    // PendingMajor, PendingMinor and PendingPatch are three independent ints with
                    // no default and no check constraint, so the database accepts any value,
                    // negatives included.
                    b.Property<int>("PendingMajor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_major");

                    b.Property<int>("PendingMinor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_minor");

                    b.Property<int>("PendingPatch")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_patch");

                    // The CLR name PreReleaseCounter maps to the column prerelease_counter. The
                    // column has no underscore between pre and release.
                    b.Property<int>("PreReleaseCounter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("prerelease_counter");

                    b.Property<string>("SpawnedFromLine")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("spawned_from_line");

                    // Stage and Status are each required and limited to 16 characters in the
                    // model. The set of allowed values is not constrained in the database.
                    b.Property<string>("Stage")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("stage");

                    b.Property<bool>("Staged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("staged");

                    // The property Status maps to the column line_status, not status. A raw query
                    // on status against version_ledgers finds no such column.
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

                    // WorkUnitId allows up to 384 characters, the same limit as work_unit_id in
                    // version_policies.
                    b.Property<string>("WorkUnitId")
                        .IsRequired()
                        .HasMaxLength(384)
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id");

                    b.HasKey("Id");

                    // Unique per tenant, work unit and line. For example, (t1, wu1, main) and (t1,
                    // wu1, rc) may coexist, but a second (t1, wu1, main) fails on insert.
                    // Comparison uses SQLite's default BINARY collation, so Main and main count as
                    // different lines.
                    b.HasIndex("TenantId", "WorkUnitId", "Line")
                        .IsUnique()
                        .HasDatabaseName("ix_version_ledgers_work_unit_line");

                    b.ToTable("version_ledgers", (string)null);
                });

            // One row per agent thread, keyed by a caller-supplied text Id of at most 64
            // characters. Session, tenant, user and project path are all required.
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

                    // Changes, Config and Stats are required TEXT columns with no length limit.
                    // Their contents are opaque to the database.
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

                    // A JSON list in one NOT NULL column, so a thread with no linked experiences
                    // stores an empty JSON array. No relationship to experiences is declared.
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

                    // SummarizedAt and Summary are both nullable and set independently. The
                    // database does not require one whenever the other is present.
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

                    // Serves lookups of one agent session's threads, optionally narrowed by
                    // status. Status is the second column, so a filter on status alone cannot seek
                    // on this index.
                    b.HasIndex("AgentSessionId", "Status")
                        .HasDatabaseName("ix_agent_threads_session_status");

                    // Leads with Status, so threads of one status can be read in last_activity_at
                    // order.
                    b.HasIndex("Status", "LastActivityAt")
                        .HasDatabaseName("ix_agent_threads_status_activity");

                    b.ToTable("agent_threads", (string)null);
                });

            // Cached entries per conversation and agent, each with an expiry time and a TTL. Value
            // and Metadata are required text without length limits.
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

                    // ExpiresAt and TtlSeconds are both stored, and the model does not derive one
                    // from the other. Whichever code writes a row decides how they relate.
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

                    // Priority and AccessCount are plain ints with no default. AccessCount changes
                    // only when code writes a new value.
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

                    // Lets a sweep find entries by expiry time, for example all rows with
                    // expires_at earlier than a given moment.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_conversation_caches_expires");

                    // Not unique, so the database allows two rows with the same conversation and
                    // key. Treating that pair as a single entry depends on the code that writes
                    // the rows.
                    b.HasIndex("ConversationId", "Key")
                        .HasDatabaseName("ix_conversation_caches_conv_key");

                    b.ToTable("conversation_caches", (string)null);
                });

            // Category rows with a text key, a required name and display name, and an optional
            // parent. ExperienceCount is a stored number that the database never recomputes.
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

                    // No relationship is declared for ParentId, so the database does not check
                    // that it names an existing category. Deleting a parent leaves its children's
                    // parent_id unchanged.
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

                    // Non-unique, so the database does not stop two categories from sharing a
                    // name.
                    b.HasIndex("Name")
                        .HasDatabaseName("ix_experience_categories_name");

                    b.HasIndex("ParentId")
                        .HasDatabaseName("ix_experience_categories_parent");

                    b.ToTable("experience_categories", (string)null);
                });

            // A tenant row has both a key Id and a separate TenantId. The unique index below keeps
            // TenantId distinct even though it is not the key.
            modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    // DatabaseName, DatabaseRole, IdentityRealm and SecretNamespace are required
                    // text of at most 256 characters. The database stores them as given.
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

                    // Unique, so inserting a second tenant with an existing tenant_id fails.
                    // Comparison is case-sensitive under the default BINARY collation.
                    b.HasIndex("TenantId")
                        .IsUnique()
                        .HasDatabaseName("ix_tenants_tenant_id");

                    b.ToTable("tenants", (string)null);
                });

            // No property here has HasColumnName, so the columns take the PascalCase property
            // names inside the WebhookRegistrations table.
            modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
                {
                    // SourceId is the key, so each source has at most one registration. It has no
                    // value generation, so the caller supplies it.
                    b.Property<string>("SourceId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Algorithm, DisplayName, PluginKey, Secret, SignatureHeader and TenantId are
                    // required. The ApiKey, IP-range and timestamp or delivery header columns may
                    // be NULL.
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

                    // An int with no default. The row stores whatever tolerance value the entity
                    // holds.
                    b.Property<int>("TimestampToleranceSec")
                        .HasColumnType("INTEGER");

                    // Nullable, unlike CreatedAt, so a registration that was never updated stores
                    // NULL here.
                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("SourceId");

                    // No name is given, so EF Core derives one from the table and column. It is
                    // non-unique, so one tenant can have many sources.
                    b.HasIndex("TenantId");

                    b.ToTable("WebhookRegistrations", (string)null);
                });

            // Dead-lettered messages keyed by a text Id of at most 50 characters. Columns take the
            // property names, and the table is DeadLetterMessages.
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

                    // MessageData is required TEXT with no length limit. MetadataJson and
                    // ExceptionDetails are optional TEXT.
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

                    // Reason, Resolution and Source are required and short (30, 20 and 20
                    // characters in the model). The database does not restrict which values they
                    // hold.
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

                    // ResolvedAt and ResolutionNotes are nullable, so an unresolved message stores
                    // NULL in both.
                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TotalAttempts")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Non-unique single-column indexes for filtering by message type, original
                    // message id, reason and resolution. Each one has a name derived by EF Core.
                    b.HasIndex("MessageType");

                    b.HasIndex("OriginalMessageId");

                    b.HasIndex("Reason");

                    b.HasIndex("Resolution");

                    // Leads with Resolution, so messages with one resolution can be listed in
                    // dead-lettered time order.
                    b.HasIndex("Resolution", "DeadLetteredAt");

                    b.ToTable("DeadLetterMessages", (string)null);
                });

            // Audit records keyed by a text Id of at most 32 characters with no value generation.
            // Unlike most tenant columns here, tenant_id is nullable.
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

                    // DurationMs is a nullable long, so an event with no measured duration stores
                    // NULL, not 0.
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

                    // MetadataJson, Description and ErrorMessage are optional TEXT with no length
                    // limit.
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

                    // Action, actor and tenant each lead a composite index with timestamp second.
                    // Each index serves listings for one value of its first column in time order.
                    // Rows with a NULL tenant_id are still indexed.
                    b.HasIndex("Action", "Timestamp")
                        .HasDatabaseName("ix_audit_events_action_time");

                    b.HasIndex("ActorId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_actor_time");

                    b.HasIndex("TenantId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_tenant_time");

                    b.ToTable("audit_events", (string)null);
                });

            // Consent rule events keyed by a text Id of at most 32 characters. Actor, event type,
            // surface and tenant are required, and the remaining columns may be NULL.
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

                    // Nullable, so an event with no expiry stores NULL in expires_at.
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

                    // Actor and tenant each lead a composite index with occurred_at second, for
                    // time-ordered listings per actor or per tenant.
                    b.HasIndex("Actor", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_actor_time");

                    b.HasIndex("TenantId", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_tenant_time");

                    b.ToTable("consent_rule_events", (string)null);
                });

            // Stored in inbox_event_type_overrides, a table name unrelated to the entity name. Id
            // is a Guid assigned on the client when it is empty.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // Behavior is required and limited to 32 characters. The allowed values are
                    // not constrained in the database.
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

                    // Unique and unnamed, so EF Core derives the name. Each tenant can hold at
                    // most one override per content type, and a second insert of the same pair
                    // fails.
                    b.HasIndex("TenantId", "ContentType")
                        .IsUnique();

                    b.ToTable("inbox_event_type_overrides", (string)null);
                });

            // One row per experience: experience_id is the key, so a second row for the same
            // experience cannot be inserted. No relationship to experiences is declared.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
                {
                    b.Property<string>("ExperienceId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    b.Property<DateTime>("ExtractedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extracted_at");

                    // The property PsoJson maps to the column pso.
                    b.Property<string>("PsoJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pso");

                    b.HasKey("ExperienceId");

                    b.ToTable("experience_pso", (string)null);
                });

            // Describes the same table that Up creates: the same column names, types, lengths and
            // nullability, the same id key and the same two party indexes. If this block and Up
            // disagree, the next model diff will produce an extra migration to reconcile them.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationContractEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("document");

                    // A bool in an INTEGER column. Up creates it as NOT NULL with no default, so
                    // every insert must supply it.
                    b.Property<bool>("FullySigned")
                        .HasColumnType("INTEGER")
                        .HasColumnName("fully_signed");

                    b.Property<string>("PartyA")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("party_a");

                    b.Property<string>("PartyB")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("party_b");

                    b.Property<DateTime>("RecordedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("recorded_at");

                    b.Property<DateTime>("ValidFrom")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_from");

                    b.Property<DateTime>("ValidUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_until");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    // The key is id alone, matching the PK_federation_contracts constraint that Up
                    // creates.
                    b.HasKey("Id");

                    // Unnamed here, so EF Core derives IX_federation_contracts_party_a and
                    // IX_federation_contracts_party_b. These match the names Up passes to
                    // CreateIndex.
                    b.HasIndex("PartyA");

                    b.HasIndex("PartyB");

                    // The same table name Up uses, with no schema.
                    b.ToTable("federation_contracts", (string)null);
                });

            // Federation peers keyed by a text fingerprint of at most 128 characters. Columns take
            // the property names.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationPeerEntity", b =>
                {
                    b.Property<string>("Fingerprint")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("Generation")
                        .HasColumnType("INTEGER");

                    // IdentityDocument and SignaturePublicKey are required BLOBs, so both must be
                    // non-null bytes on insert.
                    b.Property<byte[]>("IdentityDocument")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<bool>("IsTrusted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // RevokedAt and RevokedReason are nullable and independent of IsTrusted. The
                    // database does not tie revocation to the trusted flag.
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

                    // Non-unique index on the 0 or 1 flag, so all trusted or all untrusted peers
                    // can be found without a full scan.
                    b.HasIndex("IsTrusted");

                    b.ToTable("federation_peers", (string)null);
                });

            // Attachments keyed by the three columns tenant_id, focus_key and name together. The
            // same name may recur under a different focus or tenant, but not twice within one.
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

                    // SizeBytes is stored on its own and not computed from Content. It holds
                    // whatever the writer sets.
                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size_bytes");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at_utc");

                    // Composite key in this order. Rows are unique on the triple, and lookups by
                    // tenant_id, or by tenant_id and focus_key, can use the key's leading columns.
                    b.HasKey("TenantId", "FocusKey", "Name");

                    // A named index on (tenant_id, focus_key), the same columns that lead the key.
                    b.HasIndex("TenantId", "FocusKey")
                        .HasDatabaseName("idx_focus_attachments_focus");

                    b.ToTable("focus_attachments", (string)null);
                });

            // Snapshots keyed by snapshot_id of at most 36 characters. Each row may point to a
            // parent snapshot, which forms a chain.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
                {
                    b.Property<string>("SnapshotId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT")
                        .HasColumnName("snapshot_id");

                    // The property AuditLogJson maps to audit_log. FocusDataJson, MemoriesJson,
                    // MetadataJson and TasksJson likewise drop the Json suffix in their column
                    // names.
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

                    // A JSON list in one NOT NULL column, so an empty list is saved as an empty
                    // JSON array.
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

                    // Nullable text with no length limit and no declared relationship, so the
                    // database does not check that the parent exists. The chain index below finds
                    // a snapshot's children.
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

                    // Declared descending, so the index keeps the newest committed_at first. A
                    // newest-first listing can walk it in order.
                    b.HasIndex("CommittedAt")
                        .IsDescending()
                        .HasDatabaseName("idx_focus_snapshots_committed");

                    b.HasIndex("FocusKey")
                        .HasDatabaseName("idx_focus_snapshots_key");

                    b.HasIndex("ParentSnapshotId")
                        .HasDatabaseName("idx_focus_snapshots_chain");

                    b.ToTable("focus_snapshots", (string)null);
                });

            // Activity records for inbox aggregates. Id is a Guid assigned on the client when it
            // is empty, and tenant, aggregate key, action, actor, source and details are required.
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

                    // AggregateId is a Guid stored as TEXT, while AggregateKey is a separate
                    // required string. The indexes below look rows up by either one.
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

                    // A long with no default, stored as given. The database does not check that it
                    // increases.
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

                    // Finds activity by tenant and aggregate key. It is non-unique, so many
                    // records share a key.
                    b.HasIndex("TenantId", "AggregateKey")
                        .HasDatabaseName("ix_inbox_activity_key");

                    // Lists one aggregate's activity within a tenant in time order, with the at
                    // column third.
                    b.HasIndex("TenantId", "AggregateId", "At")
                        .HasDatabaseName("ix_inbox_activity_timeline");

                    b.ToTable("inbox_activity", (string)null);
                });

            // Inbox items. Id is a Guid assigned on the client when it is empty. Several columns
            // carry database defaults that apply only when the property holds its CLR default at
            // insert.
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

                    // ApproverTargets and CanonicalTags are required JSON lists, so empty lists
                    // are stored as empty JSON arrays. EmbeddingVector, RelatedItemIds,
                    // SecurityFlags and Tags are not required and may be NULL.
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

                    // CURRENT_TIMESTAMP is SQLite's current UTC time as text, to whole seconds. EF
                    // Core omits CreatedAt from the INSERT when it equals default(DateTime), so
                    // the database fills it in. Any other value set in code is stored as given.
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

                    b.PrimitiveCollection<string>("EmbeddingVector")
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_vector");

                    // HasDefaultValue with ValueGeneratedOnAdd means EF Core sends no value when
                    // the property is 0, and the database writes the default instead. Here the
                    // default is also 0, so the result is the same either way.
                    b.Property<int>("EscalationLevel")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_level")
                        .HasDefaultValue(0);

                    // The database default is 7200. Because EF Core omits the column when the
                    // property is 0, code that sets EscalationTtlSec to 0 explicitly still gets
                    // 7200 stored.
                    b.Property<int>("EscalationTtlSec")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_ttl_sec")
                        .HasDefaultValue(7200);

                    b.Property<Guid?>("ExperienceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    b.Property<DateTime?>("LastReconciledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_reconciled_at");

                    // The default is 0L, a long to match the column. An item inserted with
                    // LifecycleSequence 0 stores 0.
                    b.Property<long>("LifecycleSequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence")
                        .HasDefaultValue(0L);

                    // The database default is 1. An item inserted with OccurrenceCount 0 is sent
                    // without the column and stored as 1, so 0 cannot be stored on insert through
                    // EF Core. A value of 2 is stored as 2.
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

                    // Priority is required. EF Core omits it when the property is null, so the
                    // database stores medium, and an empty string is sent and stored as is. The
                    // composite active index below uses Priority as its fourth column.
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

                    // Status defaults to pending in the same way. The escalation index's filter
                    // names pending and acknowledged, so only rows with those exact status strings
                    // enter that index.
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

                    // Filled with CURRENT_TIMESTAMP only on insert, and only when the property is
                    // default(DateTime). Updates get no database default, so updated_at changes
                    // only when code sets it.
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

                    // A partial index on expires_at that holds only rows whose status is pending
                    // or acknowledged, so sweeps for due items skip resolved ones. A query must
                    // imply that status filter for SQLite to use the index.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_inbox_escalation")
                        .HasFilter("status IN ('pending', 'acknowledged')");

                    // Holds only child items, those with a parent_item_id, ordered by created_at
                    // within each parent. Top-level items are left out entirely.
                    b.HasIndex("ParentItemId", "CreatedAt")
                        .HasDatabaseName("ix_inbox_children")
                        .HasFilter("parent_item_id IS NOT NULL");

                    // Unique only among top-level items that have an aggregate key. Example: two
                    // rows for tenant t1 with key K and NULL parent conflict, so the second insert
                    // fails. A row with key K and a parent id is outside the filter and is
                    // accepted.
                    b.HasIndex("TenantId", "AggregateKey")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_aggregate")
                        .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");

                    // Partial and non-unique, so many items in one tenant can share a
                    // unit_of_work. Rows with NULL unit_of_work are left out.
                    b.HasIndex("TenantId", "UnitOfWork")
                        .HasDatabaseName("ix_inbox_unit_of_work")
                        .HasFilter("unit_of_work IS NOT NULL");

                    // Unique per tenant, source and source_id when source_id is present. A second
                    // item with the same three values fails on insert, while items with NULL
                    // source_id are outside the filter and never collide.
                    b.HasIndex("TenantId", "Source", "SourceId")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_dedup")
                        .HasFilter("source_id IS NOT NULL");

                    // Five-column index for listing a user's items. It seeks on tenant, user,
                    // status and priority in that order and returns created_at order within them.
                    // Skipping a middle column, such as filtering on status without user_id, stops
                    // the seek at that point.
                    b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                        .HasDatabaseName("ix_inbox_active");

                    b.ToTable("inbox_items", (string)null);
                });

            // One status row per tenant, adapter and entity, enforced by the three-column key.
            // StatusId is required.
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

                    // The composite key in this order. Writing a new status for the same triple
                    // must update the existing row, because inserting a second one fails.
                    b.HasKey("TenantId", "AdapterKey", "EntityId");

                    b.ToTable("inbox_lifecycle_status", (string)null);
                });

            // Inbox rules keyed by a Guid assigned on the client when it is empty. Content types,
            // sources and approver targets are stored as JSON text in ordinary string properties.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // HasDefaultValue takes a C# string, and EF Core writes it as a SQL literal,
                    // so the column defaults to []. This is the same text the OutboxEntry default
                    // produces through raw SQL. It applies only when the property is null on
                    // insert.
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

                    // Defaults to Correlation when RuleType is null on insert. Any other text,
                    // including an empty string, is stored as given.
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

                    // Unnamed, non-unique indexes on (tenant_id, enabled) and (tenant_id,
                    // priority). They serve listing a tenant's rules by enabled state or in
                    // priority order.
                    b.HasIndex("TenantId", "Enabled");

                    b.HasIndex("TenantId", "Priority");

                    b.ToTable("inbox_rules", (string)null);
                });

            // Scheme versions keyed by tenant, scheme and version. Each version is its own row,
            // and saving a new version inserts rather than updates.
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

                    // With version in the key, (t1, s1, 1) and (t1, s1, 2) coexist, and a second
                    // (t1, s1, 2) fails. The database does not mark which version is current.
                    b.HasKey("TenantId", "SchemeId", "Version");

                    b.ToTable("lifecycle_scheme_versions", (string)null);
                });

            // Saga definitions keyed by tenant, saga and version, with an IsActive flag per row.
            // The database does not stop several versions of one saga from being active at once.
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

                    // Composite key. Each (tenant, saga, version) triple appears once.
                    b.HasKey("TenantId", "SagaId", "Version");

                    // Named index on tenant_id alone. It covers the same leading column as the
                    // key.
                    b.HasIndex("TenantId")
                        .HasDatabaseName("ix_saga_definitions_tenant");

                    b.ToTable("saga_definitions", (string)null);
                });

            // Classified events kept apart, keyed by a Guid assigned on the client when it is
            // empty. Category, reason, summary and urgency are optional.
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

                    // Leads with tenant and source, so one source's events for a tenant can be
                    // read in classified_at order. The single-column classified_at index above
                    // serves time-only queries.
                    b.HasIndex("TenantId", "Source", "ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_tenant_source_time");

                    b.ToTable("silent_events", (string)null);
                });

            // One cursor per origin, keyed by origin text of at most 128 characters. Offset is a
            // long with no default.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SyncCursorEntity", b =>
                {
                    b.Property<string>("Origin")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("origin");

                    // The column is named offset, which is an SQL keyword. EF Core quotes it in
                    // the SQL it produces, but hand-written SQL must quote it too.
                    b.Property<long>("Offset")
                        .HasColumnType("INTEGER")
                        .HasColumnName("offset");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    b.HasKey("Origin");

                    b.ToTable("sync_cursors", (string)null);
                });

            // Maps an alias to a tenant. The alias is the key, so each alias points to exactly one
            // tenant, while one tenant may have many aliases.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantAliasEntity", b =>
                {
                    b.Property<string>("Alias")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("alias");

                    // A DateTimeOffset stored as TEXT, unlike the DateTime timestamps elsewhere,
                    // so the stored text includes the offset.
                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.HasKey("Alias");

                    b.ToTable("tenant_aliases", (string)null);
                });

            // Keyed by a client-assigned Guid, with the unique index below allowing at most one
            // language row per tenant.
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

                    // Unique and unnamed. A second row for the same tenant_id fails on insert, so
                    // changing the language means updating the existing row.
                    b.HasIndex("TenantId")
                        .IsUnique();

                    b.ToTable("tenant_languages", (string)null);
                });

            // Tool definitions keyed by a text Id of at most 64 characters. PipelineJson, stored
            // in the column pipeline, is required, while the input and output schemas are
            // optional.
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

                    // Both indexes lead with enabled. Enabled tools can be looked up by name, or
                    // listed by category and usage_count.
                    b.HasIndex("Enabled", "Name")
                        .HasDatabaseName("ix_tool_definitions_enabled_name");

                    b.HasIndex("Enabled", "Category", "UsageCount")
                        .HasDatabaseName("ix_tool_definitions_list");

                    b.ToTable("tool_definitions", (string)null);
                });

            // Keyed by a client-assigned Guid. The unique index allows one language row per user
            // within a tenant.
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

                    // Unique on (tenant_id, user_id). The same user_id under two tenants is
                    // allowed, but a repeat within one tenant fails.
                    b.HasIndex("TenantId", "UserId")
                        .IsUnique();

                    b.ToTable("user_languages", (string)null);
                });

            // Versioned validation rules keyed by tenant, rule code and version. Retired is a flag
            // on each version row, not a removal.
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

                    // This ToTable call passes no schema argument, which sets the same table name
                    // with no schema as the other calls.
                    b.ToTable("validation_rule_versions");
                });

            // One row per claimed version bump. Two unique indexes stop the same bump from being
            // recorded twice by two different routes.
            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
                {
                    // A long key with ValueGeneratedOnAdd in an INTEGER column. SQLite assigns it
                    // as the rowid, so EF Core leaves it out of the INSERT when it is 0 and reads
                    // back the assigned value.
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

                    // Unique per ledger, correlation and content type, but only when
                    // correlation_id is present. For example, a second bump for ledger L1,
                    // correlation C1 and content type X fails. Rows with NULL correlation_id fall
                    // outside the filter.
                    b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_semantic")
                        .HasFilter("correlation_id IS NOT NULL");

                    // Unique per ledger, line, triggering item and rule, with no filter. The same
                    // trigger item and rule can bump a ledger line once only.
                    b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_trigger");

                    b.ToTable("version_bump_log", (string)null);
                });

            // Version policies per tenant, optionally per work unit, keyed by a client-assigned
            // Guid. PolicyJson is required.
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

                    // Unique on (tenant_id, work_unit_id), but work_unit_id is nullable, and
                    // SQLite treats NULLs as distinct in a unique index. Two rows for tenant t1
                    // with NULL work_unit_id are both accepted, while two rows for t1 and wu1
                    // conflict.
                    b.HasIndex("TenantId", "WorkUnitId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_policies_tenant_work_unit");

                    b.ToTable("version_policies", (string)null);
                });

            // Version rules keyed by a client-assigned Guid. BumpLevel is required,
            // StageTransition is optional, and LineSpawn is a flag.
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

                    // One rule per tenant, source and content type. A second rule for the same
                    // triple fails on insert.
                    b.HasIndex("TenantId", "Source", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_rules_tenant_source_type");

                    b.ToTable("version_rules", (string)null);
                });

            // Stored events with a text Id of at most 50 characters in the table Events. Columns
            // take the property names.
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

                    // SchemaVersion defaults to 1 in the database. EF Core omits it when the
                    // property is 0, so an event saved with SchemaVersion 0 is stored as 1.
                    b.Property<int>("SchemaVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    // A long with a unique index below, so two events can never share a sequence
                    // number. A duplicate fails on insert.
                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StoredAt")
                        .HasColumnType("TEXT");

                    // The explicit column name is the same as the property name, so the column is
                    // TenantId. It is nullable.
                    b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("TenantId");

                    b.HasKey("Id");

                    b.HasIndex("AggregateId");

                    b.HasIndex("EventType");

                    // Unique across all events, not per tenant or aggregate. Sequence values form
                    // one ordering for the whole table.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("StoredAt");

                    b.HasIndex("TenantId");

                    // Unique per aggregate and version. If two writers append version 5 to the
                    // same aggregate, the second insert fails, which rejects the conflicting
                    // write.
                    b.HasIndex("AggregateId", "AggregateVersion")
                        .IsUnique();

                    b.ToTable("Events", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
