/*
 * Adds an ordering key, a per-row sequence number and an optional age value to the SQLite outbox
 * table, and can roll that change back. Up adds the three columns first, then replaces the
 * pending-dispatch index with a four-column one and adds the ordering index. Down works in
 * reverse: it removes both indexes and restores the three-column pending index before it drops the
 * columns, because no index may still name a column when that column goes. BuildTargetModel
 * describes the model, table by table, as it stands after Up, so its outbox block must agree with
 * what Up creates. Up is the only reader of the two static column arrays.
 */
namespace ValraVan.Storage.EfCore.Sqlite.Migrations;

using System;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <summary>
/// Adds the OrderingKey, Sequence and MaxAge columns to the outbox entries
/// in the SQLite schema. It also recreates the pending-dispatch index with the
/// Sequence tie-breaker and adds an index over OrderingKey and Sequence.
/// </summary>
[DbContext(typeof(ValraVanDbContext))]
[Migration("20260822140439_AddOutboxOrderingAndMaxAge")]
public class AddOutboxOrderingAndMaxAge : Migration
{
    /// <summary>
    /// Column order defines the index key. SQLite can use this index for a query that constrains a
    /// leftmost run of these columns, such as Status alone or Status plus RetryCount, but not for
    /// one on CreatedAt alone. Sequence sits last, so it only separates rows that already agree on
    /// Status, RetryCount and CreatedAt. BuildTargetModel repeats this list as string literals for
    /// IX_OutboxEntries_Pending, so a change here must be copied there, or the described model and
    /// the real index drift apart.
    /// </summary>
    private static readonly string[] PendingColumns = ["Status", "RetryCount", "CreatedAt", "Sequence"];
    /// <summary>
    /// OrderingKey leads, so all rows that share one key sit next to each other in the index and
    /// come back in ascending Sequence. Rows with a NULL OrderingKey are still indexed; SQLite
    /// sorts NULL below every other value, so they form one group at the start. BuildTargetModel
    /// repeats this pair as literals for IX_OutboxEntries_Ordering and must stay in step with it.
    /// </summary>
    private static readonly string[] OrderingColumns = ["OrderingKey", "Sequence"];

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so outbox rows that exist before the upgrade need no value and
        // simply hold NULL afterwards. The target model gives this property a maximum length of
        // 256, but SQLite does not enforce lengths on TEXT columns, so no limit reaches the
        // database either way.
        migrationBuilder.AddColumn<string>(
            name: "OrderingKey",
            table: "OutboxEntries",
            type: "TEXT",
            nullable: true);

        // SQLite's ALTER TABLE ADD COLUMN rejects a NOT NULL column unless it has a non-NULL
        // default, so the default of 0 is what lets this step run on a table that already has
        // rows. Every row present before the upgrade gets Sequence 0. For example, three old rows
        // with equal Status, RetryCount and CreatedAt stay tied in the new pending index, because
        // their Sequence values are equal too.
        migrationBuilder.AddColumn<long>(
            name: "Sequence",
            table: "OutboxEntries",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Nullable, so existing rows read NULL after the upgrade. It does not take part in either
        // index built below.
        migrationBuilder.AddColumn<long>(
            name: "MaxAge",
            table: "OutboxEntries",
            type: "INTEGER",
            nullable: true);

        // SQLite cannot change the columns of an existing index, and index names are unique across
        // the whole database, so the old three-column index must be removed before an index with
        // the same name can be created; CreateIndex with a name already in use would fail. IF
        // EXISTS lets this step succeed on a database where the index is missing.
        migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_OutboxEntries_Pending\";");

        // Recreated under the same name, now with Sequence as the fourth key column. The name
        // therefore matches the one BuildTargetModel declares for the outbox pending index.
        migrationBuilder.CreateIndex(
            name: "IX_OutboxEntries_Pending",
            table: "OutboxEntries",
            columns: PendingColumns);

        // With this index, SQLite can read every outbox row for one OrderingKey already in
        // Sequence order, so a query that filters on the key and orders by Sequence can avoid a
        // separate sort step.
        migrationBuilder.CreateIndex(
            name: "IX_OutboxEntries_Ordering",
            table: "OutboxEntries",
            columns: OrderingColumns);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Both drops run as one SQL operation, separated by a newline. Both indexes go because
        // each one names Sequence, and that column is removed further down. IF EXISTS lets Down
        // run on a database that lacks either index.
        migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_OutboxEntries_Ordering\";\nDROP INDEX IF EXISTS \"IX_OutboxEntries_Pending\";");

        // The pending index comes back in its three-column form before any column is dropped, so
        // the outbox keeps an index on Status, RetryCount and CreatedAt after rollback. An inline
        // array is used here because these columns differ from PendingColumns, which still
        // contains Sequence.
        migrationBuilder.CreateIndex(
            name: "IX_OutboxEntries_Pending",
            table: "OutboxEntries",
            columns: new[] { "Status", "RetryCount", "CreatedAt" });

        // Columns are dropped in the reverse of the order Up added them. Dropping them discards
        // every stored OrderingKey, Sequence and MaxAge value, so running Up again afterwards
        // yields NULLs and zeros, not the earlier data.
        migrationBuilder.DropColumn(name: "MaxAge", table: "OutboxEntries");
        migrationBuilder.DropColumn(name: "Sequence", table: "OutboxEntries");
        migrationBuilder.DropColumn(name: "OrderingKey", table: "OutboxEntries");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Records the tool version as an annotation on the described model. It creates no table,
        // column or index, and neither Up nor Down reads it.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.9");

        // Entity types are named by string here, so this description does not need the CLR types
        // to resolve. In the inbox, as in the outbox, the time columns CreatedAt, LockedUntil,
        // ProcessedAt and RetryAfter are long INTEGER values. Comparisons on them are therefore
        // plain integer comparisons, unlike the TEXT-stored DateTime columns of most other tables
        // below.
        modelBuilder.Entity("Dispatch.IO.InboxEntry", b =>
            {
                // A Guid key marked ValueGeneratedOnAdd gets its value from EF Core on the client
                // when the entity is added with an empty Guid. The SQLite provider stores Guid
                // values as TEXT.
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CreatedAt")
                    .HasColumnType("INTEGER");

                // Required, with a model limit of 512 characters. Together with the unique index
                // below, a second insert with a key already stored fails with a constraint error
                // instead of adding another row.
                _ = b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("TEXT");

                _ = b.Property<string?>("LastError")
                    .HasColumnType("TEXT");

                // Nullable, so a row with no lock holds NULL. Comparisons with NULL are never true
                // in SQL, so a condition such as LockedUntil less than a time does not match NULL
                // rows unless the query also tests for IS NULL.
                _ = b.Property<long?>("LockedUntil")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("MaxRetries")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("MessageType")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                _ = b.Property<string?>("Metadata")
                    .HasMaxLength(4096)
                    .HasColumnType("TEXT");

                // byte[] maps to a BLOB column, which SQLite stores byte for byte with no text
                // encoding. IsRequired makes it NOT NULL, but an empty array is still a valid
                // value.
                _ = b.Property<byte[]>("Payload")
                    .IsRequired()
                    .HasColumnType("BLOB");

                _ = b.Property<long?>("ProcessedAt")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("RetryAfter")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("RetryCount")
                    .HasColumnType("INTEGER");

                // An int stored as INTEGER. Status leads the inbox pending index, so lookups by
                // status alone can seek straight into it.
                _ = b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("IdempotencyKey")
                    .IsUnique()
                    .HasDatabaseName("IX_InboxEntries_IdempotencyKey");

                // The inbox keeps its three-column pending index; Up only changes the outbox index
                // of the same shape.
                _ = b.HasIndex("Status", "RetryCount", "CreatedAt")
                    .HasDatabaseName("IX_InboxEntries_Pending");

                _ = b.ToTable("InboxEntries");
            });

        // This block shows the outbox as Up leaves it: MaxAge, OrderingKey and Sequence appear
        // with the types Up adds, and both outbox indexes list the same columns as the static
        // arrays at the top of the class.
        modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CreatedAt")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Destinations")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("DispatchedAt")
                    .HasColumnType("INTEGER");

                // HasDefaultValueSql takes raw SQL, so the inner single quotes make the default a
                // SQL string literal: an empty JSON array. Because the property is
                // ValueGeneratedOnAdd, EF Core leaves the column out of an INSERT when the
                // property is null, and the database fills in that default.
                _ = b.Property<string>("DispatchedGateways")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("'[]'");

                _ = b.Property<string?>("LastError")
                    .HasColumnType("TEXT");

                // Nullable long, in the same integer time form as CreatedAt. A NULL here fails
                // every comparison, so a query that looks for expired locks must also select rows
                // where it IS NULL if those rows are meant to match.
                _ = b.Property<long?>("LockedUntil")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("MaxAge")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("MaxRetries")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("MessageType")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                _ = b.Property<string?>("Metadata")
                    .HasMaxLength(4096)
                    .HasColumnType("TEXT");

                // The 256-character limit is model metadata only. SQLite stores longer strings
                // without error, and EF Core does not check maximum length when saving, so a limit
                // that matters has to be enforced before saving.
                _ = b.Property<string?>("OrderingKey")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                _ = b.Property<byte[]>("Payload")
                    .IsRequired()
                    .HasColumnType("BLOB");

                _ = b.Property<long?>("RetryAfter")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("RetryCount")
                    .HasColumnType("INTEGER");

                // ValueGeneratedOnAdd with a default of 0 means that when an entity's Sequence is
                // still 0 at insert, EF Core leaves the column out and the database default writes
                // 0. Such new rows tie with the rows that existed before the upgrade. Any nonzero
                // value set before saving, such as 42, is written as given.
                _ = b.Property<long>("Sequence")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(0L);

                _ = b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("OrderingKey", "Sequence")
                    .HasDatabaseName("IX_OutboxEntries_Ordering");

                _ = b.HasIndex("Status", "RetryCount", "CreatedAt", "Sequence")
                    .HasDatabaseName("IX_OutboxEntries_Pending");

                _ = b.ToTable("OutboxEntries");
            });

        // Experience columns get snake_case names through HasColumnName, so raw SQL, including the
        // index filter below, must use names such as is_embedded, not the property names. DateTime
        // values are stored as TEXT; the SQLite provider's text format sorts in time order for
        // values written the same way, which lets the UpdatedAt indexes serve range and ORDER BY
        // queries.
        modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // A primitive collection is stored in one TEXT column as a JSON array.
                    // IsRequired makes the column NOT NULL, so an empty list is saved as an empty
                    // JSON array, and saving a null list fails.
                    _ = b.PrimitiveCollection<string>("AlternativeIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("alternative_ids");

                    _ = b.Property<string?>("Attribution")
                        .HasColumnType("TEXT")
                        .HasColumnName("attribution");

                    _ = b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    _ = b.PrimitiveCollection<string>("ChildIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("child_ids");

                    _ = b.Property<string?>("CodeExample")
                        .HasColumnType("TEXT")
                        .HasColumnName("code_example");

                    // double maps to SQLite REAL, an eight-byte floating-point value, so scores
                    // compare numerically, not as text.
                    _ = b.Property<double>("ConfidenceScore")
                        .HasColumnType("REAL")
                        .HasColumnName("confidence_score");

                    _ = b.Property<string?>("Context")
                        .HasColumnType("TEXT")
                        .HasColumnName("context");

                    _ = b.Property<string>("Contributors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("contributors");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    _ = b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    _ = b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    _ = b.Property<string?>("EmbeddingId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("embedding_id");

                    _ = b.Property<string?>("EntityKey")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_key");

                    _ = b.Property<string?>("EventNarrative")
                        .HasColumnType("TEXT")
                        .HasColumnName("event_narrative");

                    // bool is stored as INTEGER 0 or 1. The ix_experiences_unembedded filter
                    // compares this column with false, which SQLite reads as 0.
                    _ = b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    _ = b.Property<bool>("IsEmbedded")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_embedded");

                    _ = b.Property<DateTime?>("LastRecalledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_recalled_at");

                    _ = b.Property<int>("NegativeFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("negative_feedback_count");

                    _ = b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    _ = b.Property<string?>("ParentId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_id");

                    _ = b.Property<int>("PositiveFeedbackCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("positive_feedback_count");

                    _ = b.Property<string>("Problem")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("problem");

                    _ = b.Property<string?>("ProjectContext")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("project_context");

                    _ = b.PrimitiveCollection<string>("RelatedErrors")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_errors");

                    _ = b.PrimitiveCollection<string>("RelatedFiles")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_files");

                    _ = b.PrimitiveCollection<string>("RelatedTools")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("related_tools");

                    _ = b.Property<string>("Solution")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("solution");

                    _ = b.Property<string?>("SupersedesId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("supersedes_id");

                    _ = b.PrimitiveCollection<string>("Tags")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tags");

                    _ = b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usage_count");

                    _ = b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.HasKey("Id");

                    // EntityKey is nullable and the index is not unique, so many experiences may
                    // share one key, and all rows without a key sit together under NULL at the
                    // start of the index.
                    _ = b.HasIndex("EntityKey")
                        .HasDatabaseName("ix_experiences_entity_key");

                    // A partial index holds only rows whose is_embedded is 0, so rows leave it
                    // once they are marked embedded. SQLite uses it only for queries whose WHERE
                    // clause implies is_embedded = false. The filter is raw SQL and names the
                    // column, not the property.
                    _ = b.HasIndex("IsEmbedded")
                        .HasDatabaseName("ix_experiences_unembedded")
                        .HasFilter("is_embedded = false");

                    _ = b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_experiences_updated");

                    // (Category, UpdatedAt) lets a query for one category read its rows already in
                    // update-time order. ix_experiences_updated serves time ordering across all
                    // categories.
                    _ = b.HasIndex("Category", "UpdatedAt")
                        .HasDatabaseName("ix_experiences_category_updated");

                    _ = b.ToTable("experiences");
                });

        // Property Status maps to the column line_status, not status, so raw SQL against
        // version_ledgers must use that name.
        modelBuilder.Entity("ValraVan.Domain.Aggregates.VersionLedger", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // Property<string> without IsRequired gives a nullable column; the generic
                    // type argument carries no nullability here. The same holds for
                    // LastReleaseAnchorSha below and for every other such string property in this
                    // model.
                    _ = b.Property<string>("BoundBranch")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("bound_branch");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    _ = b.Property<string>("LastFinalized")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized");

                    _ = b.Property<DateTime?>("LastFinalizedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_finalized_at");

                    _ = b.Property<string>("LastReleaseAnchorSha")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("last_release_anchor_sha");

                    _ = b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("line");

                    _ = b.Property<int>("PendingMajor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_major");

                    _ = b.Property<int>("PendingMinor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_minor");

                    _ = b.Property<int>("PendingPatch")
                        .HasColumnType("INTEGER")
                        .HasColumnName("pending_patch");

                    _ = b.Property<int>("PreReleaseCounter")
                        .HasColumnType("INTEGER")
                        .HasColumnName("prerelease_counter");

                    _ = b.Property<string?>("SpawnedFromLine")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("spawned_from_line");

                    _ = b.Property<string>("Stage")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("stage");

                    _ = b.Property<bool>("Staged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("staged");

                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("line_status");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.Property<string>("WorkUnitId")
                        .IsRequired()
                        .HasMaxLength(384)
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id");

                    _ = b.HasKey("Id");

                    // A ledger is unique per (TenantId, WorkUnitId, Line), so a tenant holds one
                    // ledger for each work unit and line, and a second insert with the same three
                    // values fails. All three columns are required, so no NULL can get past the
                    // uniqueness check.
                    _ = b.HasIndex("TenantId", "WorkUnitId", "Line")
                        .IsUnique()
                        .HasDatabaseName("ix_version_ledgers_work_unit_line");

                    _ = b.ToTable("version_ledgers");
                });

        modelBuilder.Entity("ValraVan.Domain.Entities.AgentThread", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("AgentSessionId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_session_id");

                    _ = b.Property<string>("AgentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_type");

                    // Changes, Config and Stats are required TEXT columns with no length limit, so
                    // they must hold some string, even an empty one, on every save.
                    _ = b.Property<string>("Changes")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("changes");

                    _ = b.Property<string>("Config")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("config");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    _ = b.Property<DateTime>("LastActivityAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_activity_at");

                    // The linked ids are kept as one JSON array in a single column, so finding
                    // threads that link to a given experience means reading that JSON; no index
                    // covers its elements.
                    _ = b.PrimitiveCollection<string>("LinkedExperienceIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("linked_experience_ids");

                    _ = b.Property<string>("ProjectPath")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("project_path");

                    _ = b.Property<string>("Stats")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("stats");

                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    _ = b.Property<DateTime?>("SummarizedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("summarized_at");

                    _ = b.Property<string?>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<int>("UpsertCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("upsert_count");

                    _ = b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    _ = b.Property<long>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.HasKey("Id");

                    // (AgentSessionId, Status) serves lookups of a session's threads in a given
                    // status. ix_agent_threads_status_activity starts with Status instead, so the
                    // threads in one status can be read in LastActivityAt order.
                    _ = b.HasIndex("AgentSessionId", "Status")
                        .HasDatabaseName("ix_agent_threads_session_status");

                    _ = b.HasIndex("Status", "LastActivityAt")
                        .HasDatabaseName("ix_agent_threads_status_activity");

                    _ = b.ToTable("agent_threads");
                });

        modelBuilder.Entity("ValraVan.Domain.Entities.ConversationCache", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<int>("AccessCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("access_count");

                    _ = b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("agent_id");

                    _ = b.Property<string>("ConversationId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("conversation_id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("DataType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("data_type");

                    _ = b.Property<DateTime>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    _ = b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("key");

                    _ = b.Property<DateTime?>("LastAccessedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_accessed_at");

                    _ = b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata");

                    _ = b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    // TtlSeconds and ExpiresAt are separate columns, and the schema does not tie
                    // them together; whatever writes a row sets both.
                    _ = b.Property<int>("TtlSeconds")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ttl_seconds");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("value");

                    _ = b.HasKey("Id");

                    // ExpiresAt alone is indexed, so finding rows past a given time is a range
                    // read over this index. Because ExpiresAt is TEXT, the comparison is a text
                    // comparison, which follows time order only for values written in the same
                    // stored format.
                    _ = b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_conversation_caches_expires");

                    // This index is not unique, so the schema allows several cache rows with the
                    // same conversation and key. Keeping one row per pair is up to the code that
                    // writes the table.
                    _ = b.HasIndex("ConversationId", "Key")
                        .HasDatabaseName("ix_conversation_caches_conv_key");

                    _ = b.ToTable("conversation_caches");
                });

        modelBuilder.Entity("ValraVan.Domain.Entities.ExperienceCategory", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string?>("Color")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("color");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    _ = b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("display_name");

                    _ = b.Property<int>("ExperienceCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("experience_count");

                    _ = b.Property<string?>("Icon")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("icon");

                    _ = b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    _ = b.Property<string?>("ParentId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_id");

                    _ = b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sort_order");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // Name is indexed but not unique, so two categories may share a name; only Id
                    // is guaranteed unique.
                    _ = b.HasIndex("Name")
                        .HasDatabaseName("ix_experience_categories_name");

                    // The model declares no relationship for ParentId, so this index speeds
                    // lookups of a category's children, but the database does not check that the
                    // parent exists.
                    _ = b.HasIndex("ParentId")
                        .HasDatabaseName("ix_experience_categories_parent");

                    _ = b.ToTable("experience_categories");
                });

        modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("database_name");

                    _ = b.Property<string>("DatabaseRole")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("database_role");

                    _ = b.Property<string>("IdentityRealm")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("identity_realm");

                    _ = b.Property<string>("SecretNamespace")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("secret_namespace");

                    _ = b.Property<string>("Settings")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("settings");

                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("TenantName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_name");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // Id is the key, but TenantId is also unique, so each TenantId maps to exactly
                    // one tenants row, and a second insert with the same TenantId fails.
                    _ = b.HasIndex("TenantId")
                        .IsUnique()
                        .HasDatabaseName("ix_tenants_tenant_id");

                    _ = b.ToTable("tenants");
                });

        // Webhook registrations have no HasColumnName calls, so their column names equal the
        // property names, such as SourceId and TenantId.
        modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
                {
                    _ = b.Property<string>("SourceId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // AllowedIpRanges, ApiKey, ApiKeyHeader, DeliveryIdHeader and TimestampHeader
                    // lack IsRequired, so each may be NULL; Algorithm, Secret and SignatureHeader
                    // must always be present.
                    _ = b.Property<string>("AllowedIpRanges")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ApiKey")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ApiKeyHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("DeliveryIdHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Secret")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("SignatureHeader")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("TimestampHeader")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TimestampToleranceSec")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    // SourceId is the key, so there is one registration per source id across all
                    // tenants. TenantId is indexed only to speed lookups and does not constrain
                    // anything.
                    _ = b.HasKey("SourceId");

                    _ = b.HasIndex("TenantId");

                    _ = b.ToTable("WebhookRegistrations");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.DeadLetterMessageEntity", b =>
                {
                    // The key is a string of at most 50 characters in the model; SQLite does not
                    // enforce that limit.
                    _ = b.Property<string>("Id")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("CorrelationId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("DeadLetteredAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("ExceptionDetails")
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("LastError")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("MessageData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("MetadataJson")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("OriginalMessageId")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("OriginalTimestamp")
                        .HasColumnType("TEXT");

                    // Reason, Resolution and Source are required short strings, with model limits
                    // of 30, 20 and 20 characters.
                    _ = b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Resolution")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("ResolutionNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TotalAttempts")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("MessageType");

                    _ = b.HasIndex("OriginalMessageId");

                    _ = b.HasIndex("Reason");

                    _ = b.HasIndex("Resolution");

                    // (Resolution, DeadLetteredAt) lets a query for one resolution state return
                    // its entries in dead-letter time order.
                    _ = b.HasIndex("Resolution", "DeadLetteredAt");

                    _ = b.ToTable("DeadLetterMessages");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.AuditEventEntity", b =>
                {
                    // The audit key is a string of at most 32 characters in the model, and nothing
                    // marks it as generated, so the code that creates an audit event must supply
                    // the Id.
                    _ = b.Property<string>("Id")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    _ = b.Property<string>("ActorId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_id");

                    _ = b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_type");

                    _ = b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    _ = b.Property<long?>("DurationMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("duration_ms");

                    _ = b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT")
                        .HasColumnName("error_message");

                    _ = b.Property<string>("IpAddress")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("ip_address");

                    _ = b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata_json");

                    _ = b.Property<string>("Operation")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation");

                    _ = b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("outcome");

                    _ = b.Property<string>("ResourceId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_id");

                    _ = b.Property<string>("ResourceType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("resource_type");

                    _ = b.Property<string>("SessionId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("session_id");

                    _ = b.Property<string>("Source")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    // TenantId has no IsRequired, so an audit row may have no tenant; such rows
                    // sit under NULL at the start of ix_audit_events_tenant_time.
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime>("Timestamp")
                        .HasColumnType("TEXT")
                        .HasColumnName("timestamp");

                    _ = b.Property<string>("UserAgent")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_agent");

                    _ = b.HasKey("Id");

                    // Each audit index pairs one filter column with Timestamp, so a query that
                    // fixes an action, an actor or a tenant can read its events in time order. A
                    // query that filters only on Outcome or ResourceType has no index here.
                    _ = b.HasIndex("Action", "Timestamp")
                        .HasDatabaseName("ix_audit_events_action_time");

                    _ = b.HasIndex("ActorId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_actor_time");

                    _ = b.HasIndex("TenantId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_tenant_time");

                    _ = b.ToTable("audit_events");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ConsentRuleEventEntity", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    _ = b.Property<string>("Capability")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("capability");

                    _ = b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type");

                    // Nullable, so a consent rule event may have no expiry; comparisons with a
                    // NULL expires_at are never true.
                    _ = b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    _ = b.Property<string>("Level")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("level");

                    _ = b.Property<DateTime>("OccurredAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("occurred_at");

                    _ = b.Property<string>("Operation")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation");

                    _ = b.Property<string>("OperationString")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_string");

                    _ = b.Property<string>("PluginName")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_name");

                    _ = b.Property<string>("RuleJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    _ = b.Property<string>("Source")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    _ = b.Property<string>("Surface")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("surface");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.HasKey("Id");

                    // Both consent indexes end in OccurredAt, so events for one actor, or for one
                    // tenant, come back in occurrence order.
                    _ = b.HasIndex("Actor", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_actor_time");

                    _ = b.HasIndex("TenantId", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_tenant_time");

                    _ = b.ToTable("consent_rule_events");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Behavior")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("behavior");

                    _ = b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // No database name is given, so EF Core's default index naming applies. The
                    // index is unique, so a tenant can hold only one override row per content
                    // type, and a second insert for the same pair fails.
                    _ = b.HasIndex("TenantId", "ContentType")
                        .IsUnique();

                    _ = b.ToTable("inbox_event_type_overrides");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
                {
                    _ = b.Property<string>("ExperienceId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    _ = b.Property<DateTime>("ExtractedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("extracted_at");

                    _ = b.Property<string>("PsoJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pso");

                    // Keyed by ExperienceId, so there is at most one row per experience. No
                    // relationship ties it to the experiences table, so deleting an experience
                    // leaves its row here.
                    _ = b.HasKey("ExperienceId");

                    _ = b.ToTable("experience_pso");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationContractEntity", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Document")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("document");

                    _ = b.Property<bool>("FullySigned")
                        .HasColumnType("INTEGER")
                        .HasColumnName("fully_signed");

                    _ = b.Property<string>("PartyA")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("party_a");

                    _ = b.Property<string>("PartyB")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("party_b");

                    _ = b.Property<DateTime>("RecordedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("recorded_at");

                    _ = b.Property<DateTime>("ValidFrom")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_from");

                    _ = b.Property<DateTime>("ValidUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("valid_until");

                    _ = b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.HasKey("Id");

                    // PartyA and PartyB have separate single-column indexes, so a lookup by either
                    // party can seek. A query for contracts where an id appears on either side can
                    // use both indexes through SQLite's OR handling.
                    _ = b.HasIndex("PartyA");

                    _ = b.HasIndex("PartyB");

                    _ = b.ToTable("federation_contracts");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationPeerEntity", b =>
                {
                    _ = b.Property<string>("Fingerprint")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("Generation")
                        .HasColumnType("INTEGER");

                    // The identity document and SignaturePublicKey are required BLOB columns
                    // stored as raw bytes, so an empty array is accepted while null is not.
                    _ = b.Property<byte[]>("IdentityDocument")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    _ = b.Property<bool>("IsTrusted")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string?>("Label")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("RevokedReason")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    _ = b.Property<byte[]>("SignaturePublicKey")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    _ = b.Property<DateTime>("TrustedAt")
                        .HasColumnType("TEXT");

                    // Fingerprint is the key, so each fingerprint names exactly one peer row, and
                    // re-adding a known fingerprint means updating that row, not inserting a new
                    // one.
                    _ = b.HasKey("Fingerprint");

                    _ = b.HasIndex("IsTrusted");

                    _ = b.ToTable("federation_peers");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusAttachmentEntity", b =>
                {
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("FocusKey")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_key");

                    _ = b.Property<string>("Name")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    _ = b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content");

                    _ = b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    _ = b.Property<string?>("CreatedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("created_by");

                    // SizeBytes is a long stored as INTEGER, so sizes above the int range still
                    // fit. The schema does not compare it with the length of Content.
                    _ = b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("size_bytes");

                    _ = b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at_utc");

                    // The composite key makes (TenantId, FocusKey, Name) unique, so saving a
                    // second attachment with the same name under one focus for one tenant fails.
                    // Key properties are always required, so none of the three needs IsRequired.
                    _ = b.HasKey("TenantId", "FocusKey", "Name");

                    _ = b.HasIndex("TenantId", "FocusKey")
                        .HasDatabaseName("idx_focus_attachments_focus");

                    _ = b.ToTable("focus_attachments");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
                {
                    _ = b.Property<string>("SnapshotId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT")
                        .HasColumnName("snapshot_id");

                    _ = b.Property<string>("AuditLogJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("audit_log");

                    _ = b.Property<DateTime>("CommittedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("committed_at");

                    _ = b.Property<string>("CommittedBy")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("committed_by");

                    _ = b.PrimitiveCollection<string>("ExperienceIds")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_ids");

                    _ = b.Property<string>("FocusDataJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_data");

                    _ = b.Property<string>("FocusKey")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("focus_key");

                    _ = b.Property<string>("MemoriesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("memories");

                    _ = b.Property<string?>("MetadataJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("metadata");

                    _ = b.Property<string?>("ParentSnapshotId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_snapshot");

                    _ = b.Property<string?>("Summary")
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    // TasksJson lacks IsRequired, so unlike the other JSON columns of the snapshot
                    // table it may be NULL.
                    _ = b.Property<string>("TasksJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("tasks");

                    _ = b.HasKey("SnapshotId");

                    // IsDescending stores committed_at in descending order, so reading the newest
                    // snapshots first walks the index forward from its start.
                    _ = b.HasIndex("CommittedAt")
                        .IsDescending()
                        .HasDatabaseName("idx_focus_snapshots_committed");

                    _ = b.HasIndex("FocusKey")
                        .HasDatabaseName("idx_focus_snapshots_key");

                    // Indexing parent_snapshot makes finding the children of a snapshot a seek.
                    // ParentSnapshotId is nullable, so root snapshots sit under NULL.
                    _ = b.HasIndex("ParentSnapshotId")
                        .HasDatabaseName("idx_focus_snapshots_chain");

                    _ = b.ToTable("focus_snapshots");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxActivityEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("action");

                    _ = b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor");

                    _ = b.Property<string>("ActorUserId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("actor_user_id");

                    _ = b.Property<Guid>("AggregateId")
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_id");

                    _ = b.Property<string>("AggregateKey")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key");

                    _ = b.Property<DateTime>("At")
                        .HasColumnType("TEXT")
                        .HasColumnName("at");

                    _ = b.Property<string>("DetailsJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("details");

                    // A long counter stored as INTEGER. The schema neither generates it nor checks
                    // that it rises, so every writer must set it.
                    _ = b.Property<long>("LifecycleSequence")
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TenantId", "AggregateKey")
                        .HasDatabaseName("ix_inbox_activity_key");

                    // (TenantId, AggregateId, At) returns one aggregate's activity in time order
                    // within a tenant. ix_inbox_activity_key serves lookups by the string
                    // AggregateKey instead.
                    _ = b.HasIndex("TenantId", "AggregateId", "At")
                        .HasDatabaseName("ix_inbox_activity_timeline");

                    _ = b.ToTable("inbox_activity");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxItemEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("AckedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_at");

                    _ = b.Property<string>("AckedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("acked_by");

                    _ = b.Property<string>("AggregateKey")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("aggregate_key");

                    _ = b.PrimitiveCollection<string>("ApproverTargets")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets");

                    _ = b.PrimitiveCollection<string>("CanonicalTags")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("canonical_tags");

                    _ = b.Property<string>("Category")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    _ = b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_json");

                    _ = b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    _ = b.Property<string>("CorrelationId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id");

                    // CURRENT_TIMESTAMP yields UTC text in the form YYYY-MM-DD HH:MM:SS, with no
                    // fractional seconds. The property is ValueGeneratedOnAdd, so an item added
                    // with CreatedAt still at DateTime.MinValue is inserted without the column and
                    // gets the database time.
                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("DeferredBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_by");

                    _ = b.Property<DateTime?>("DeferredUntil")
                        .HasColumnType("TEXT")
                        .HasColumnName("deferred_until");

                    _ = b.Property<int>("EscalationLevel")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_level")
                        .HasDefaultValue(0);

                    // With ValueGeneratedOnAdd and a default of 7200, EF Core treats 0 as not set.
                    // An item saved with EscalationTtlSec 0 is inserted without the column and
                    // stores 7200, while any other value, such as 3600, is written as given.
                    _ = b.Property<int>("EscalationTtlSec")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("escalation_ttl_sec")
                        .HasDefaultValue(7200);

                    _ = b.Property<Guid?>("ExperienceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("experience_id");

                    _ = b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("expires_at");

                    _ = b.Property<DateTime?>("LastReconciledAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_reconciled_at");

                    _ = b.Property<long>("LifecycleSequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("lifecycle_sequence")
                        .HasDefaultValue(0L);

                    // The same rule gives OccurrenceCount 1 on insert when the entity holds 0. An
                    // explicit 0 therefore cannot be stored on insert; it becomes 1.
                    _ = b.Property<int>("OccurrenceCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("occurrence_count")
                        .HasDefaultValue(1);

                    _ = b.Property<string>("OperationParametersJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_parameters");

                    _ = b.Property<Guid?>("ParentItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("parent_item_id");

                    _ = b.Property<string>("PresentedJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("presented_json");

                    // The default of 0 equals the CLR default, so leaving the property at 0 and
                    // setting it explicitly to 0 both store 0.
                    _ = b.Property<int>("PresenterVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("presenter_version")
                        .HasDefaultValue(0);

                    // HasDefaultValue takes a CLR value, which EF Core quotes itself, unlike the
                    // raw SQL given to HasDefaultValueSql. An item saved with Priority null is
                    // inserted without the column and stores medium.
                    _ = b.Property<string>("Priority")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("priority")
                        .HasDefaultValue("medium");

                    // RelatedItemIds has no IsRequired, so a null list is stored as NULL, while an
                    // empty list is stored as an empty JSON array. Queries that treat both as
                    // empty must check for both.
                    _ = b.PrimitiveCollection<string>("RelatedItemIds")
                        .HasColumnType("TEXT")
                        .HasColumnName("related_item_ids");

                    _ = b.Property<DateTime?>("RemoteUpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_updated_at");

                    _ = b.Property<string>("RemoteVersion")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("remote_version");

                    _ = b.Property<string>("ReopenReason")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("reopen_reason");

                    _ = b.Property<string>("ReopenedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("reopened_by");

                    _ = b.Property<string>("Resolution")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution");

                    _ = b.Property<string>("ResolutionNote")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_note");

                    _ = b.Property<string>("ResolutionNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolution_notes");

                    _ = b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_at");

                    _ = b.Property<string>("ResolvedBy")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("resolved_by");

                    _ = b.PrimitiveCollection<string>("SecurityFlags")
                        .HasColumnType("TEXT")
                        .HasColumnName("security_flags");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    _ = b.Property<string>("SourceId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("source_id");

                    _ = b.Property<string>("SourceUrl")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT")
                        .HasColumnName("source_url");

                    // A new item saved with Status left null starts as pending, which places it
                    // inside the filter of ix_inbox_escalation below.
                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("status")
                        .HasDefaultValue("pending");

                    _ = b.Property<string>("SuggestedAction")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_action");

                    _ = b.Property<string>("SuggestedOperation")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("suggested_operation");

                    _ = b.Property<string>("Summary")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    _ = b.PrimitiveCollection<string>("Tags")
                        .HasColumnType("TEXT")
                        .HasColumnName("tags");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT")
                        .HasColumnName("title");

                    _ = b.Property<string>("UnitOfWork")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("unit_of_work");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    _ = b.Property<Guid?>("WorkflowInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_instance_id");

                    _ = b.Property<Guid?>("WorkflowStepInstanceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("workflow_step_instance_id");

                    _ = b.HasKey("Id");

                    // Only rows whose status is pending or acknowledged are in this index, and a
                    // row leaves it as soon as its status changes to any other value. Rows in
                    // those statuses with a NULL expires_at are still included and sort first.
                    _ = b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_inbox_escalation")
                        .HasFilter("status IN ('pending', 'acknowledged')");

                    _ = b.HasIndex("ContentType", "PresenterVersion")
                        .HasDatabaseName("ix_inbox_presenter_version");

                    // Only child items, those with a parent_item_id, are indexed, so listing one
                    // parent's children in creation order reads a compact index that holds no
                    // top-level items.
                    _ = b.HasIndex("ParentItemId", "CreatedAt")
                        .HasDatabaseName("ix_inbox_children")
                        .HasFilter("parent_item_id IS NOT NULL");

                    // Unique only among rows with an aggregate key and no parent. Two top-level
                    // items for one tenant cannot share an aggregate_key, but a child item may
                    // carry the same key as a top-level one, and any number of rows may have a
                    // NULL key. For example, a second parentless row with key K for the same
                    // tenant fails, while a row with key K and a parent succeeds.
                    _ = b.HasIndex("TenantId", "AggregateKey")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_aggregate")
                        .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL");

                    _ = b.HasIndex("TenantId", "UnitOfWork")
                        .HasDatabaseName("ix_inbox_unit_of_work")
                        .HasFilter("unit_of_work IS NOT NULL");

                    // Rows without a source_id fall outside the filter, so only items that carry
                    // one are deduplicated. A second item with the same tenant, source and
                    // source_id fails to insert.
                    _ = b.HasIndex("TenantId", "Source", "SourceId")
                        .IsUnique()
                        .HasDatabaseName("ix_inbox_dedup")
                        .HasFilter("source_id IS NOT NULL");

                    // With equality on tenant, user, status and priority, SQLite can read matching
                    // rows in created_at order. Priority is stored as TEXT, so where the index
                    // orders by it, the values sort as strings.
                    _ = b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                        .HasDatabaseName("ix_inbox_active");

                    _ = b.ToTable("inbox_items");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxLifecycleStatusEntity", b =>
                {
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("AdapterKey")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("adapter_key");

                    _ = b.Property<string>("EntityId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id");

                    _ = b.Property<string>("StatusId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("status_id");

                    // The three-part key holds one status per tenant, adapter and entity; setting
                    // a new status for the same triple means updating that row.
                    _ = b.HasKey("TenantId", "AdapterKey", "EntityId");

                    _ = b.ToTable("inbox_lifecycle_status");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    // The stored default is the same empty JSON array as the outbox
                    // DispatchedGateways default, but it is given as a CLR string, so EF Core adds
                    // the SQL quotes.
                    _ = b.Property<string>("ApproverTargetsJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("approver_targets")
                        .HasDefaultValue("[]");

                    _ = b.Property<string>("Category")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    _ = b.Property<string>("ContentTypesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("content_types");

                    _ = b.Property<string>("CorrelationTemplate")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_template");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    _ = b.Property<int>("Priority")
                        .HasColumnType("INTEGER")
                        .HasColumnName("priority");

                    // A rule saved with RuleType null is inserted without the column and stores
                    // Correlation.
                    _ = b.Property<string>("RuleType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_type")
                        .HasDefaultValue("Correlation");

                    _ = b.Property<string>("SourcesJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("sources");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("TitlePattern")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("title_pattern");

                    _ = b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<string?>("ViewFilterJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("view_filter");

                    _ = b.HasKey("Id");

                    // Both rule indexes are unnamed and not unique; (TenantId, Priority) lets one
                    // tenant's rules be read in priority order, as integers.
                    _ = b.HasIndex("TenantId", "Enabled");

                    _ = b.HasIndex("TenantId", "Priority");

                    _ = b.ToTable("inbox_rules");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.LifecycleSchemeVersionEntity", b =>
                {
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("SchemeId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("scheme_id");

                    _ = b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("SchemeJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("scheme_json");

                    // A scheme can have many versions, one row each, so saving the same version
                    // number twice for one tenant and scheme fails. Nothing in the schema requires
                    // version numbers to be consecutive.
                    _ = b.HasKey("TenantId", "SchemeId", "Version");

                    _ = b.ToTable("lifecycle_scheme_versions");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaDefinitionEntity", b =>
                {
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("SagaId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("saga_id");

                    _ = b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at_utc");

                    _ = b.Property<string>("Description")
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    _ = b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_active");

                    _ = b.Property<string>("Json")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("json");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    // Versions of one saga are separate rows under the three-part key, and the
                    // schema does not limit how many versions of a saga have IsActive set.
                    _ = b.HasKey("TenantId", "SagaId", "Version");

                    _ = b.HasIndex("TenantId")
                        .HasDatabaseName("ix_saga_definitions_tenant");

                    _ = b.ToTable("saga_definitions");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SilentEventEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Category")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    _ = b.Property<DateTime>("ClassifiedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("classified_at");

                    _ = b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("event_type");

                    _ = b.Property<string>("Reason")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("reason");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    _ = b.Property<string>("Summary")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT")
                        .HasColumnName("summary");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("Urgency")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasColumnName("urgency");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_classified_at");

                    // (TenantId, Source, ClassifiedAt) lets a query for one tenant and source read
                    // events in classification order. ix_silent_events_classified_at serves time
                    // ranges across all tenants.
                    _ = b.HasIndex("TenantId", "Source", "ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_tenant_source_time");

                    _ = b.ToTable("silent_events");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SyncCursorEntity", b =>
                {
                    _ = b.Property<string>("Origin")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("origin");

                    _ = b.Property<long>("Offset")
                        .HasColumnType("INTEGER")
                        .HasColumnName("offset");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    // One row per origin: storing a new offset for a known origin means updating
                    // its row, and inserting a second row for the same origin fails.
                    _ = b.HasKey("Origin");

                    _ = b.ToTable("sync_cursors");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantAliasEntity", b =>
                {
                    _ = b.Property<string>("Alias")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("alias");

                    // DateTimeOffset is stored as TEXT with its offset included, unlike the
                    // DateTime columns elsewhere.
                    _ = b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    // Each alias maps to exactly one tenant, while TenantId is neither unique nor
                    // indexed, so a tenant may have many aliases, and looking up a tenant's
                    // aliases reads the whole table.
                    _ = b.HasKey("Alias");

                    _ = b.ToTable("tenant_aliases");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantLanguageEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("lang");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // Unique on TenantId, so each tenant has at most one language row and a second
                    // insert fails; the Guid Id is only the row key.
                    _ = b.HasIndex("TenantId")
                        .IsUnique();

                    _ = b.ToTable("tenant_languages");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ToolDefinitionEntity", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("category");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("description");

                    _ = b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    _ = b.Property<string?>("Example")
                        .HasColumnType("TEXT")
                        .HasColumnName("example");

                    _ = b.Property<string?>("InputSchemaJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("input_schema");

                    _ = b.Property<DateTime?>("LastUsedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_used_at");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    _ = b.Property<string?>("OutputSchemaJson")
                        .HasColumnType("TEXT")
                        .HasColumnName("output_schema");

                    _ = b.Property<string>("PipelineJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("pipeline");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usage_count");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Enabled", "Name")
                        .HasDatabaseName("ix_tool_definitions_enabled_name");

                    // (Enabled, Category, UsageCount) lets a query for enabled tools in one
                    // category read them in usage-count order. ix_tool_definitions_enabled_name
                    // serves lookups of enabled tools by name.
                    _ = b.HasIndex("Enabled", "Category", "UsageCount")
                        .HasDatabaseName("ix_tool_definitions_list");

                    _ = b.ToTable("tool_definitions");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.UserLanguageEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("lang");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    _ = b.HasKey("Id");

                    // Unique on (TenantId, UserId), so a user has at most one language row per
                    // tenant; the same user id may still appear under other tenants.
                    _ = b.HasIndex("TenantId", "UserId")
                        .IsUnique();

                    _ = b.ToTable("user_languages");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ValidationRuleVersionEntity", b =>
                {
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<string>("RuleCode")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_code");

                    _ = b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("plugin_key");

                    _ = b.Property<bool>("Retired")
                        .HasColumnType("INTEGER")
                        .HasColumnName("retired");

                    _ = b.Property<string>("RuleJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_json");

                    // Each rule code keeps its versions as separate rows; saving a version number
                    // already present for that tenant and code fails.
                    _ = b.HasKey("TenantId", "RuleCode", "Version");

                    _ = b.ToTable("validation_rule_versions");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
                {
                    // A long key stored as INTEGER and generated on add becomes the table's
                    // integer primary key, an alias of the SQLite rowid, so the database assigns
                    // the number when EF Core inserts without one.
                    _ = b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("ClaimedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("claimed_at");

                    _ = b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    _ = b.Property<string?>("CorrelationId")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT")
                        .HasColumnName("correlation_id");

                    _ = b.Property<string>("LedgerId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("ledger_id");

                    _ = b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("line");

                    _ = b.Property<string>("RuleId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("rule_id");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<Guid>("TriggerItemId")
                        .HasColumnType("TEXT")
                        .HasColumnName("trigger_item_id");

                    _ = b.HasKey("Id");

                    // Among rows that have a correlation id, a ledger can record only one bump per
                    // correlation id and content type. Rows with a NULL correlation_id fall
                    // outside the filter and are limited only by the trigger index.
                    _ = b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_semantic")
                        .HasFilter("correlation_id IS NOT NULL");

                    // The same trigger item and rule can bump a given ledger line only once. For
                    // example, a second row with the same ledger id, line, trigger item and rule
                    // id fails to insert, while the same item with a different rule id succeeds.
                    _ = b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_trigger");

                    _ = b.ToTable("version_bump_log");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionPolicyEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("PolicyJson")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("policy_json");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.Property<string?>("WorkUnitId")
                        .HasMaxLength(384)
                        .HasColumnType("TEXT")
                        .HasColumnName("work_unit_id");

                    _ = b.HasKey("Id");

                    // SQLite treats NULLs as distinct in a unique index, so a tenant may hold
                    // several rows whose WorkUnitId is NULL, and only non-NULL pairs stay unique.
                    // For example, two rows for tenant T with no work unit both insert, while a
                    // second row for T with work unit W fails.
                    _ = b.HasIndex("TenantId", "WorkUnitId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_policies_tenant_work_unit");

                    _ = b.ToTable("version_policies");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionRuleEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    _ = b.Property<string>("BumpLevel")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("bump_level");

                    _ = b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("content_type");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("created_at");

                    _ = b.Property<bool>("Enabled")
                        .HasColumnType("INTEGER")
                        .HasColumnName("enabled");

                    _ = b.Property<bool>("LineSpawn")
                        .HasColumnType("INTEGER")
                        .HasColumnName("line_spawn");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT")
                        .HasColumnName("source");

                    _ = b.Property<string>("StageTransition")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasColumnName("stage_transition");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // A tenant can have one rule per source and content type; a second rule for
                    // the same pair fails to insert.
                    _ = b.HasIndex("TenantId", "Source", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_rules_tenant_source_type");

                    _ = b.ToTable("version_rules");
                });

        modelBuilder.Entity("ValraVan.Storage.EfCore.EventEnvelopeEntity", b =>
                {
                    _ = b.Property<string>("Id")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AggregateId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AggregateType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    _ = b.Property<long>("AggregateVersion")
                        .HasColumnType("INTEGER");

                    _ = b.Property<long?>("CommitId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("EventData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    _ = b.Property<string?>("MetadataJson")
                        .HasColumnType("TEXT");

                    // SchemaVersion is ValueGeneratedOnAdd with a default of 1, so an event saved
                    // with SchemaVersion 0 is inserted without the column and stores 1; any other
                    // value is kept.
                    _ = b.Property<int>("SchemaVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    _ = b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("StoredAt")
                        .HasColumnType("TEXT");

                    // TenantId lacks IsRequired, so events may carry no tenant; its column name is
                    // given explicitly and equals the property name.
                    _ = b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT")
                        .HasColumnName("TenantId");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("AggregateId");

                    _ = b.HasIndex("EventType");

                    // Sequence is unique across the whole Events table, not per aggregate, so no
                    // two stored events share a Sequence, and inserting a duplicate fails.
                    _ = b.HasIndex("Sequence")
                        .IsUnique();

                    _ = b.HasIndex("StoredAt");

                    _ = b.HasIndex("TenantId");

                    // With (AggregateId, AggregateVersion) unique, two writers that both append
                    // version 5 of the same aggregate cannot both succeed: the second insert fails
                    // with a constraint error.
                    _ = b.HasIndex("AggregateId", "AggregateVersion")
                        .IsUnique();

                    // CommitId is nullable, so events without a commit sit under NULL; events of
                    // one commit can be read in Sequence order through this index.
                    _ = b.HasIndex("CommitId", "Sequence");

                    _ = b.ToTable("Events");
                });
#pragma warning restore 612, 618
    }
}
