/*
 * Builds the relational schema for the storage layer on SQLite and removes it again. Up runs in
 * two phases: first a CreateTable call per table, each declaring its columns with SQLite storage
 * classes (TEXT, INTEGER, REAL, BLOB) and its primary key inside the table definition, then the
 * CreateIndex calls, which need their tables to exist already. No table declares a foreign key, so
 * every table stands alone: ids that point at other rows are plain values the database never
 * checks, and the creation order of tables carries no dependency. Down drops each table, and with
 * it that table's indexes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <summary>
    /// Creates the schema of this migration's target model (see InitialSqlite.cs) on an empty
    /// database.
    /// </summary>
    public partial class InitialSqlite : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Mapping rules that hold for every table below: SQLite does not enforce maxLength on
            // TEXT, so lengths are kept only by the EF model. DateTime values are written as
            // sortable text, so comparisons and ORDER BY on them follow time order when every
            // value uses the same format and offset. bool is stored as INTEGER 0 or 1, Guid as
            // TEXT. Here the string id is the only key. The unbounded TEXT columns such as
            // changes, config and stats hold whatever text the application writes, and their
            // non-null flag means an insert must give each of them a value.
            migrationBuilder.CreateTable(
                name: "agent_threads",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    agent_session_id = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    agent_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    changes = table.Column<string>(type: "TEXT", nullable: false),
                    config = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    is_deleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    last_activity_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    linked_experience_ids = table.Column<string>(type: "TEXT", nullable: false),
                    project_path = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    stats = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    summarized_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    summary = table.Column<string>(type: "TEXT", nullable: true),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    title = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    upsert_count = table.Column<int>(type: "INTEGER", nullable: false),
                    user_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only id is unique in agent_threads; agent_session_id carries no unique
                    // constraint, so several threads may share one session and the two indexes
                    // below only speed lookups by session or status.
                    table.PrimaryKey("PK_agent_threads", x => x.id);
                });

            // Nearly every column in audit_events apart from the id, action, actor, outcome,
            // resource type and timestamp may be NULL, including tenant_id, so a row can be stored
            // without a tenant. duration_ms is a 64-bit integer whose NULL stands for no recorded
            // duration.
            migrationBuilder.CreateTable(
                name: "audit_events",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    actor_id = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    actor_type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: true),
                    duration_ms = table.Column<long>(type: "INTEGER", nullable: true),
                    error_message = table.Column<string>(type: "TEXT", nullable: true),
                    ip_address = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    metadata_json = table.Column<string>(type: "TEXT", nullable: true),
                    operation = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    outcome = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    resource_id = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    resource_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    session_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    user_agent = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true)
                },
                constraints: table =>
                {
                    // The id is the only uniqueness rule, so the same action recorded twice under
                    // two different ids is accepted as two rows.
                    table.PrimaryKey("PK_audit_events", x => x.id);
                });

            // Only id, actor, event_type, occurred_at, surface and tenant_id are required; every
            // other descriptive column, rule_json included, may be left NULL, so a row can record
            // an event with no rule body.
            migrationBuilder.CreateTable(
                name: "consent_rule_events",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    actor = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    capability = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    event_type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    expires_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    level = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    occurred_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    operation = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    operation_string = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    plugin_name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    rule_json = table.Column<string>(type: "TEXT", nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    surface = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // No uniqueness beyond id, so several events for the same rule and actor
                    // coexist and are ordered only through occurred_at.
                    table.PrimaryKey("PK_consent_rule_events", x => x.id);
                });

            // expires_at and ttl_seconds are stored as two separate required columns; the schema
            // does not tie one to the other, so whatever code writes a row must keep them
            // consistent. value and metadata are required, so an entry with no metadata still
            // needs a non-null text.
            migrationBuilder.CreateTable(
                name: "conversation_caches",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    access_count = table.Column<int>(type: "INTEGER", nullable: false),
                    agent_id = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    conversation_id = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    data_type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    expires_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    key = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    last_accessed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    metadata = table.Column<string>(type: "TEXT", nullable: false),
                    priority = table.Column<int>(type: "INTEGER", nullable: false),
                    ttl_seconds = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The row key is the id, not the pair (conversation_id, key); the index on
                    // that pair further down is not unique, so two rows for the same conversation
                    // and key can both exist and readers must pick between them.
                    table.PrimaryKey("PK_conversation_caches", x => x.id);
                });

            // This table and its columns use PascalCase names while most others use snake_case;
            // SQLite compares ASCII identifiers without regard to case, but raw SQL must still
            // spell them as created. MessageData and MessageType are required, the error text
            // columns are optional.
            migrationBuilder.CreateTable(
                name: "DeadLetterMessages",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DeadLetteredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExceptionDetails = table.Column<string>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    MessageData = table.Column<string>(type: "TEXT", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    MetadataJson = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalMessageId = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    OriginalTimestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Resolution = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ResolutionNotes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TotalAttempts = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only unique column; OriginalMessageId is merely indexed below, so
                    // the same original message can be dead-lettered more than once as separate
                    // rows.
                    table.PrimaryKey("PK_DeadLetterMessages", x => x.Id);
                });

            // SchemaVersion carries a database default of 1, which SQLite applies only when an
            // INSERT leaves the column out; a row written with an explicit value keeps that value.
            migrationBuilder.CreateTable(
                name: "Events",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AggregateVersion = table.Column<long>(type: "INTEGER", nullable: false),
                    EventData = table.Column<string>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    MetadataJson = table.Column<string>(type: "TEXT", nullable: true),
                    SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    StoredAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the event Id; the rule that an aggregate cannot have two events
                    // with the same version comes from the unique index created further down.
                    table.PrimaryKey("PK_Events", x => x.Id);
                });

            // parent_id refers to another category only by value, with no foreign key, so a
            // category whose parent row is missing or deleted is still accepted. experience_count
            // is a stored number that nothing in the schema derives from the experiences table.
            migrationBuilder.CreateTable(
                name: "experience_categories",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    color = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    display_name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    experience_count = table.Column<int>(type: "INTEGER", nullable: false),
                    icon = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    parent_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    sort_order = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only id is unique; the name index below is not unique, so two categories may
                    // share a name.
                    table.PrimaryKey("PK_experience_categories", x => x.id);
                });

            // The table has no surrogate id: experience_id is itself the key, so it can hold at
            // most one row per experience id, and nothing checks that a matching row exists in
            // experiences.
            migrationBuilder.CreateTable(
                name: "experience_pso",
                columns: table => new
                {
                    experience_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    extracted_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    pso = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // A second insert for an experience_id that already has a row fails with a
                    // constraint error, so replacing the stored value for an experience has to be
                    // done as an update or a delete followed by an insert.
                    table.PrimaryKey("PK_experience_pso", x => x.experience_id);
                });

            // The list-like columns alternative_ids, child_ids, contributors, related_errors,
            // related_files, related_tools and tags are declared non-null TEXT with no default, so
            // each insert must supply text for them even when the list is empty. confidence_score
            // is a double stored as REAL. is_deleted keeps rows in the table, so queries that want
            // live rows have to filter on it.
            migrationBuilder.CreateTable(
                name: "experiences",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    alternative_ids = table.Column<string>(type: "TEXT", nullable: false),
                    attribution = table.Column<string>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    child_ids = table.Column<string>(type: "TEXT", nullable: false),
                    code_example = table.Column<string>(type: "TEXT", nullable: true),
                    confidence_score = table.Column<double>(type: "REAL", nullable: false),
                    context = table.Column<string>(type: "TEXT", nullable: true),
                    contributors = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    embedding_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    entity_key = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    event_narrative = table.Column<string>(type: "TEXT", nullable: true),
                    is_deleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_embedded = table.Column<bool>(type: "INTEGER", nullable: false),
                    last_recalled_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    negative_feedback_count = table.Column<int>(type: "INTEGER", nullable: false),
                    outcome = table.Column<string>(type: "TEXT", nullable: false),
                    parent_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    positive_feedback_count = table.Column<int>(type: "INTEGER", nullable: false),
                    problem = table.Column<string>(type: "TEXT", nullable: false),
                    project_context = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    related_errors = table.Column<string>(type: "TEXT", nullable: false),
                    related_files = table.Column<string>(type: "TEXT", nullable: false),
                    related_tools = table.Column<string>(type: "TEXT", nullable: false),
                    solution = table.Column<string>(type: "TEXT", nullable: false),
                    supersedes_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    tags = table.Column<string>(type: "TEXT", nullable: false),
                    title = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usage_count = table.Column<int>(type: "INTEGER", nullable: false),
                    version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Uniqueness is only on id; parent_id and supersedes_id point at other
                    // experiences by value, with no foreign key behind them.
                    table.PrimaryKey("PK_experiences", x => x.id);
                });

            // size_bytes is stored beside content rather than computed from it, so the schema does
            // not check that the two agree. created_by and updated_at_utc may be NULL, all other
            // columns are required.
            migrationBuilder.CreateTable(
                name: "focus_attachments",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    focus_key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    content = table.Column<string>(type: "TEXT", nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    created_by = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    size_bytes = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The three-part key means an attachment name is unique only within one tenant
                    // and focus key: ("t1", "k", "a.txt") and ("t1", "k2", "a.txt") both fit, but
                    // a second ("t1", "k", "a.txt") is rejected.
                    table.PrimaryKey("PK_focus_attachments", x => new { x.tenant_id, x.focus_key, x.name });
                });

            // parent_snapshot links a snapshot to an earlier one by value only, and focus_key here
            // has no length, unlike in focus_attachments. audit_log, experience_ids, focus_data
            // and memories are required text.
            migrationBuilder.CreateTable(
                name: "focus_snapshots",
                columns: table => new
                {
                    snapshot_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    audit_log = table.Column<string>(type: "TEXT", nullable: false),
                    committed_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    committed_by = table.Column<string>(type: "TEXT", nullable: false),
                    experience_ids = table.Column<string>(type: "TEXT", nullable: false),
                    focus_data = table.Column<string>(type: "TEXT", nullable: false),
                    focus_key = table.Column<string>(type: "TEXT", nullable: false),
                    memories = table.Column<string>(type: "TEXT", nullable: false),
                    metadata = table.Column<string>(type: "TEXT", nullable: true),
                    parent_snapshot = table.Column<string>(type: "TEXT", nullable: true),
                    summary = table.Column<string>(type: "TEXT", nullable: true),
                    tasks = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // snapshot_id alone is unique, so any number of snapshots can share a
                    // focus_key; the chain is followed through parent_snapshot and the indexes
                    // below.
                    table.PrimaryKey("PK_focus_snapshots", x => x.snapshot_id);
                });

            // Both aggregate_id (a Guid) and aggregate_key (a string) are required on every
            // activity row, and lifecycle_sequence is a required 64-bit integer with no default,
            // so every writer must fill all three.
            migrationBuilder.CreateTable(
                name: "inbox_activity",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    actor = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    actor_user_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    aggregate_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    aggregate_key = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    details = table.Column<string>(type: "TEXT", nullable: false),
                    lifecycle_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    source = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // The Guid id is the only key; no constraint stops two activity rows with the
                    // same aggregate and sequence number.
                    table.PrimaryKey("PK_inbox_activity", x => x.id);
                });

            // behavior and content_type are required; updated_at stays NULL until a row is changed
            // by whatever code sets it.
            migrationBuilder.CreateTable(
                name: "inbox_event_type_overrides",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    behavior = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid id is the row key, while the rule of one override per tenant and
                    // content type is enforced by the unique index further down.
                    table.PrimaryKey("PK_inbox_event_type_overrides", x => x.id);
                });

            // Several columns carry database defaults that SQLite fills only when an INSERT omits
            // them. A raw insert that gives just the required columns without defaults (id,
            // canonical_tags, content_json, content_type, source, tenant_id, title, user_id) ends
            // up with status "pending", priority "medium", occurrence_count 1, escalation_level 0,
            // lifecycle_sequence 0, escalation_ttl_sec 7200, and created_at and updated_at set by
            // CURRENT_TIMESTAMP, which SQLite writes as UTC text without fractional seconds.
            // priority is text here, not a number.
            migrationBuilder.CreateTable(
                name: "inbox_items",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    acked_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    acked_by = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    aggregate_key = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    canonical_tags = table.Column<string>(type: "TEXT", nullable: false),
                    category = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    content_json = table.Column<string>(type: "TEXT", nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    correlation_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    deferred_by = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    deferred_until = table.Column<DateTime>(type: "TEXT", nullable: true),
                    embedding_vector = table.Column<string>(type: "TEXT", nullable: true),
                    escalation_level = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    escalation_ttl_sec = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 7200),
                    experience_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    expires_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_reconciled_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    lifecycle_sequence = table.Column<long>(type: "INTEGER", nullable: false, defaultValue: 0L),
                    occurrence_count = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    operation_parameters = table.Column<string>(type: "TEXT", nullable: true),
                    parent_item_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    priority = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false, defaultValue: "medium"),
                    related_item_ids = table.Column<string>(type: "TEXT", nullable: true),
                    remote_updated_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    remote_version = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    reopen_reason = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    reopened_by = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    resolution = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    resolution_note = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    resolution_notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    resolved_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    resolved_by = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    security_flags = table.Column<string>(type: "TEXT", nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    source_id = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    source_url = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false, defaultValue: "pending"),
                    suggested_action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    suggested_operation = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    summary = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    tags = table.Column<string>(type: "TEXT", nullable: true),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    title = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    unit_of_work = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    user_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    workflow_instance_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    workflow_step_instance_id = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid id is the only primary key; duplicate detection by source and
                    // grouping by aggregate key come from the two filtered unique indexes created
                    // later, so rows that fall outside their filters are not checked at all.
                    table.PrimaryKey("PK_inbox_items", x => x.id);
                });

            // The row has no id: tenant, adapter and entity form the key and status_id is the only
            // other column, so the table holds at most one current status per entity of an adapter
            // within a tenant.
            migrationBuilder.CreateTable(
                name: "inbox_lifecycle_status",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    adapter_key = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    entity_id = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    status_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // Writing a new status for ("t1", "a", "e1") when a row for that triple
                    // already exists fails as an insert; it has to be done as an update or as a
                    // delete followed by an insert.
                    table.PrimaryKey("PK_inbox_lifecycle_status", x => new { x.tenant_id, x.adapter_key, x.entity_id });
                });

            // approver_targets defaults to the text [] and rule_type to "Correlation" when an
            // INSERT omits them. content_types, sources and title_pattern are required text with
            // no default, and enabled is a 0/1 flag.
            migrationBuilder.CreateTable(
                name: "inbox_rules",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    approver_targets = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "[]"),
                    category = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    content_types = table.Column<string>(type: "TEXT", nullable: false),
                    correlation_template = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    priority = table.Column<int>(type: "INTEGER", nullable: false),
                    rule_type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false, defaultValue: "Correlation"),
                    sources = table.Column<string>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    title_pattern = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    view_filter = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only the Guid id is unique, so two rules for one tenant may share a name or
                    // a priority; the indexes below only speed up lookups.
                    table.PrimaryKey("PK_inbox_rules", x => x.id);
                });

            // Each version of a scheme is a separate row holding the whole scheme_json, so earlier
            // versions stay stored beside newer ones.
            migrationBuilder.CreateTable(
                name: "lifecycle_scheme_versions",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    scheme_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    scheme_json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Saving version 3 of scheme "s" for tenant "t1" twice is rejected, while
                    // version 3 of the same scheme for tenant "t2" is accepted.
                    table.PrimaryKey("PK_lifecycle_scheme_versions", x => new { x.tenant_id, x.scheme_id, x.version });
                });

            // Unlike most tables, the time-like columns CreatedAt, DispatchedAt, LockedUntil and
            // RetryAfter are 64-bit INTEGER values rather than DateTime text, so comparisons on
            // them are numeric. Payload is raw bytes in a BLOB. DispatchedGateways gets its
            // default from defaultValueSql: the quotes belong to the SQL literal, so an insert
            // that omits the column stores the two characters [].
            migrationBuilder.CreateTable(
                name: "OutboxEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    Destinations = table.Column<string>(type: "TEXT", nullable: false),
                    DispatchedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    DispatchedGateways = table.Column<string>(type: "TEXT", nullable: false, defaultValueSql: "'[]'"),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    LockedUntil = table.Column<long>(type: "INTEGER", nullable: true),
                    MaxRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Metadata = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: true),
                    Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                    RetryAfter = table.Column<long>(type: "INTEGER", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is the only key; nothing prevents two entries with the same
                    // payload, and Status is a plain integer the schema does not restrict.
                    table.PrimaryKey("PK_OutboxEntries", x => x.Id);
                });

            // Each row stores one version of a saga definition with its full json; is_active is a
            // 0/1 flag and the schema does not limit how many versions of one saga are active at
            // once.
            migrationBuilder.CreateTable(
                name: "saga_definitions",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    saga_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: true),
                    is_active = table.Column<bool>(type: "INTEGER", nullable: false),
                    json = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    // With tenant first in the key, the same saga_id and version can exist once
                    // per tenant: ("t1", "s", 2) and ("t2", "s", 2) are both accepted, but a
                    // second ("t1", "s", 2) is rejected.
                    table.PrimaryKey("PK_saga_definitions", x => new { x.tenant_id, x.saga_id, x.version });
                });

            // The Sqlite:Autoincrement annotation makes seq an INTEGER PRIMARY KEY AUTOINCREMENT,
            // so SQLite assigns it on insert and never reuses a value, even after the row that
            // held the largest one is deleted; ordering by seq therefore follows insertion order.
            migrationBuilder.CreateTable(
                name: "saga_events",
                columns: table => new
                {
                    seq = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    details = table.Column<string>(type: "TEXT", nullable: false),
                    saga_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // The key is seq alone, so events are not unique per saga; saga_id is only
                    // indexed, and one saga can have any number of events.
                    table.PrimaryKey("PK_saga_events", x => x.seq);
                });

            // Here saga_id alone is the key, whereas saga_definitions keys on tenant, id and
            // version, so in this table one saga_id can appear only once across all tenants.
            // instance_json is required and holds the instance state as text.
            migrationBuilder.CreateTable(
                name: "saga_instances",
                columns: table => new
                {
                    saga_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    completed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    error = table.Column<string>(type: "TEXT", nullable: true),
                    instance_json = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    session_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // An insert for a saga_id that already has a row fails, so changes to a
                    // running instance have to be written as updates to that row.
                    table.PrimaryKey("PK_saga_instances", x => x.saga_id);
                });

            // Only event_type, source, tenant_id and classified_at are required; category, reason,
            // summary and urgency may be NULL.
            migrationBuilder.CreateTable(
                name: "silent_events",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    category = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    classified_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    event_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    reason = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    summary = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    urgency = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    // The Guid id is the only uniqueness rule, so the same event type from the
                    // same source can be recorded any number of times.
                    table.PrimaryKey("PK_silent_events", x => x.id);
                });

            // lang is required text of at most 16 characters in the model; updated_at is NULL
            // until something changes the row.
            migrationBuilder.CreateTable(
                name: "tenant_languages",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    lang = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid id is the primary key, but the unique index on tenant_id further
                    // down limits the table to one language row per tenant.
                    table.PrimaryKey("PK_tenant_languages", x => x.id);
                });

            // Two identifiers are stored: id is the primary key and tenant_id gets its own unique
            // index below, so both must be unique across the table. settings is required text, so
            // a tenant row cannot be stored without it.
            migrationBuilder.CreateTable(
                name: "tenants",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    database_name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    database_role = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    identity_realm = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    secret_namespace = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    settings = table.Column<string>(type: "TEXT", nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    tenant_name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on id leaves tenant_id free to be changed without touching the key,
                    // while the unique index still rejects duplicates.
                    table.PrimaryKey("PK_tenants", x => x.id);
                });

            // pipeline and description are required, while example, input_schema and output_schema
            // may be NULL; usage_count and last_used_at are stored values that nothing in the
            // schema maintains.
            migrationBuilder.CreateTable(
                name: "tool_definitions",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    category = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    description = table.Column<string>(type: "TEXT", nullable: false),
                    enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    example = table.Column<string>(type: "TEXT", nullable: true),
                    input_schema = table.Column<string>(type: "TEXT", nullable: true),
                    last_used_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    output_schema = table.Column<string>(type: "TEXT", nullable: true),
                    pipeline = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usage_count = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only id is unique, so two tool definitions may carry the same name; the
                    // indexes below are not unique.
                    table.PrimaryKey("PK_tool_definitions", x => x.id);
                });

            // user_languages mirrors tenant_languages with an added user_id, and the unique index
            // below allows one row per user within a tenant.
            migrationBuilder.CreateTable(
                name: "user_languages",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    lang = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    user_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    // The Guid id is the key; a second language row for the same tenant and user
                    // is rejected by the unique index, not by this key.
                    table.PrimaryKey("PK_user_languages", x => x.id);
                });

            // retired is a 0/1 flag, so retiring a rule version keeps its row and rule_json in
            // place rather than removing it.
            migrationBuilder.CreateTable(
                name: "validation_rule_versions",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    rule_code = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    plugin_key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    retired = table.Column<bool>(type: "INTEGER", nullable: false),
                    rule_json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The same rule_code can have versions 1, 2 and 3 for one tenant, each a row
                    // of its own, but writing version 2 twice for that tenant and code is
                    // rejected.
                    table.PrimaryKey("PK_validation_rule_versions", x => new { x.tenant_id, x.rule_code, x.version });
                });

            // id is an INTEGER PRIMARY KEY AUTOINCREMENT, so each log entry gets an ever-growing
            // number that SQLite does not reuse. correlation_id is the only optional identifying
            // column, which matters for the filtered unique index below.
            migrationBuilder.CreateTable(
                name: "version_bump_log",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    claimed_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    correlation_id = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    ledger_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    line = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    rule_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    trigger_item_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The autoincrement id never conflicts on its own; duplicate entries are kept
                    // out only by the two unique indexes created further down.
                    table.PrimaryKey("PK_version_bump_log", x => x.id);
                });

            // The pending_major, pending_minor and pending_patch counters, prerelease_counter and
            // the version number are required integers with no default, so every insert must set
            // them. is_deleted keeps deleted ledgers as rows, and staged is a 0/1 flag.
            migrationBuilder.CreateTable(
                name: "version_ledgers",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    bound_branch = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    is_deleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    last_finalized = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    last_finalized_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_release_anchor_sha = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    line = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    pending_major = table.Column<int>(type: "INTEGER", nullable: false),
                    pending_minor = table.Column<int>(type: "INTEGER", nullable: false),
                    pending_patch = table.Column<int>(type: "INTEGER", nullable: false),
                    prerelease_counter = table.Column<int>(type: "INTEGER", nullable: false),
                    spawned_from_line = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    stage = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    staged = table.Column<bool>(type: "INTEGER", nullable: false),
                    line_status = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version = table.Column<long>(type: "INTEGER", nullable: false),
                    work_unit_id = table.Column<string>(type: "TEXT", maxLength: 384, nullable: false)
                },
                constraints: table =>
                {
                    // id is the primary key, and the unique index below adds that a tenant can
                    // have only one ledger per work unit and line, counting deleted rows too
                    // because that index has no filter.
                    table.PrimaryKey("PK_version_ledgers", x => x.id);
                });

            // work_unit_id is nullable, unlike in version_ledgers, and policy_json is required
            // text.
            migrationBuilder.CreateTable(
                name: "version_policies",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    policy_json = table.Column<string>(type: "TEXT", nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    work_unit_id = table.Column<string>(type: "TEXT", maxLength: 384, nullable: true)
                },
                constraints: table =>
                {
                    // The Guid id is the key; the one-policy-per-work-unit rule comes from the
                    // unique index further down.
                    table.PrimaryKey("PK_version_policies", x => x.id);
                });

            // bump_level is required and stage_transition optional; line_spawn and enabled are 0/1
            // flags.
            migrationBuilder.CreateTable(
                name: "version_rules",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    bump_level = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    content_type = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    line_spawn = table.Column<bool>(type: "INTEGER", nullable: false),
                    source = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    stage_transition = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid id is the key, and the unique index below allows one rule per
                    // tenant, source and content type.
                    table.PrimaryKey("PK_version_rules", x => x.id);
                });

            // Secret and SignatureHeader are required while ApiKey, ApiKeyHeader, TimestampHeader,
            // DeliveryIdHeader and AllowedIpRanges may be NULL. TimestampToleranceSec is a
            // required integer with no default, so every registration must set it.
            migrationBuilder.CreateTable(
                name: "WebhookRegistrations",
                columns: table => new
                {
                    SourceId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Algorithm = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AllowedIpRanges = table.Column<string>(type: "TEXT", nullable: true),
                    ApiKey = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    ApiKeyHeader = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeliveryIdHeader = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    PluginKey = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Secret = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    SignatureHeader = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    TenantId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    TimestampHeader = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    TimestampToleranceSec = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // SourceId alone is the key, so a source id can be registered only once across
                    // all tenants; TenantId is only indexed below, not part of uniqueness.
                    table.PrimaryKey("PK_WebhookRegistrations", x => x.SourceId);
                });

            // Composite index with agent_session_id first: a query on a session, optionally
            // narrowed by status, can use it, but a query on status alone cannot, because SQLite
            // uses a composite index only from its leftmost column.
            migrationBuilder.CreateIndex(
                name: "ix_agent_threads_session_status",
                table: "agent_threads",
                columns: new[] { "agent_session_id", "status" });

            // With status first and last_activity_at second, a query such as WHERE status = ?
            // ORDER BY last_activity_at can read rows already in time order and skip a separate
            // sort.
            migrationBuilder.CreateIndex(
                name: "ix_agent_threads_status_activity",
                table: "agent_threads",
                columns: new[] { "status", "last_activity_at" });

            // (action, timestamp) lets a lookup of one action over a time range scan only the
            // matching span of the index.
            migrationBuilder.CreateIndex(
                name: "ix_audit_events_action_time",
                table: "audit_events",
                columns: new[] { "action", "timestamp" });

            // Same layout keyed by actor_id, so the actions of one actor in a time range come out
            // of the index in timestamp order.
            migrationBuilder.CreateIndex(
                name: "ix_audit_events_actor_time",
                table: "audit_events",
                columns: new[] { "actor_id", "timestamp" });

            // tenant_id is nullable, and rows with NULL tenant are still placed in this plain
            // index, grouped together under NULL.
            migrationBuilder.CreateIndex(
                name: "ix_audit_events_tenant_time",
                table: "audit_events",
                columns: new[] { "tenant_id", "timestamp" });

            // (actor, occurred_at) serves lookups of one actor's consent events over a period.
            migrationBuilder.CreateIndex(
                name: "ix_consent_rule_events_actor_time",
                table: "consent_rule_events",
                columns: new[] { "actor", "occurred_at" });

            // (tenant_id, occurred_at) gives the same per-tenant time scan; both columns are
            // required, so every row is covered.
            migrationBuilder.CreateIndex(
                name: "ix_consent_rule_events_tenant_time",
                table: "consent_rule_events",
                columns: new[] { "tenant_id", "occurred_at" });

            // This index on (conversation_id, key) is not unique, so it speeds up lookups but does
            // not stop two entries with the same conversation and key.
            migrationBuilder.CreateIndex(
                name: "ix_conversation_caches_conv_key",
                table: "conversation_caches",
                columns: new[] { "conversation_id", "key" });

            // A single-column index on expires_at lets a query for rows whose expiry is before a
            // given time read only that range instead of the whole table.
            migrationBuilder.CreateIndex(
                name: "ix_conversation_caches_expires",
                table: "conversation_caches",
                column: "expires_at");

            // Non-unique, so any number of dead letters share one MessageType.
            migrationBuilder.CreateIndex(
                name: "IX_DeadLetterMessages_MessageType",
                table: "DeadLetterMessages",
                column: "MessageType");

            // Lets all dead-letter rows of one original message be found without a scan;
            // duplicates are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_DeadLetterMessages_OriginalMessageId",
                table: "DeadLetterMessages",
                column: "OriginalMessageId");

            // Plain index on the short Reason text for filtering by reason.
            migrationBuilder.CreateIndex(
                name: "IX_DeadLetterMessages_Reason",
                table: "DeadLetterMessages",
                column: "Reason");

            // Resolution alone is indexed here and again as the leading column of the next index,
            // so a lookup by Resolution can use either.
            migrationBuilder.CreateIndex(
                name: "IX_DeadLetterMessages_Resolution",
                table: "DeadLetterMessages",
                column: "Resolution");

            // (Resolution, DeadLetteredAt) returns rows of one resolution state ordered by when
            // they were dead-lettered.
            migrationBuilder.CreateIndex(
                name: "IX_DeadLetterMessages_Resolution_DeadLetteredAt",
                table: "DeadLetterMessages",
                columns: new[] { "Resolution", "DeadLetteredAt" });

            // Non-unique index for loading all events of one aggregate.
            migrationBuilder.CreateIndex(
                name: "IX_Events_AggregateId",
                table: "Events",
                column: "AggregateId");

            // Unique on (AggregateId, AggregateVersion): if two writers both read an aggregate at
            // version 4 and each insert version 5, the second insert fails with a constraint
            // error, so an aggregate's history cannot hold two events with the same version.
            migrationBuilder.CreateIndex(
                name: "IX_Events_AggregateId_AggregateVersion",
                table: "Events",
                columns: new[] { "AggregateId", "AggregateVersion" },
                unique: true);

            // Plain index for selecting events by type.
            migrationBuilder.CreateIndex(
                name: "IX_Events_EventType",
                table: "Events",
                column: "EventType");

            // Index on StoredAt for time-range reads across all aggregates.
            migrationBuilder.CreateIndex(
                name: "IX_Events_StoredAt",
                table: "Events",
                column: "StoredAt");

            // Non-unique, so it speeds up lookups by name without stopping two categories from
            // sharing a name.
            migrationBuilder.CreateIndex(
                name: "ix_experience_categories_name",
                table: "experience_categories",
                column: "name");

            // Lets the child categories of one parent be found without a scan; parent_id NULL rows
            // are indexed too.
            migrationBuilder.CreateIndex(
                name: "ix_experience_categories_parent",
                table: "experience_categories",
                column: "parent_id");

            // (category, updated_at) lets a query list the experiences of one category in update
            // order.
            migrationBuilder.CreateIndex(
                name: "ix_experiences_category_updated",
                table: "experiences",
                columns: new[] { "category", "updated_at" });

            // entity_key is nullable and this index is not unique, so several experiences may
            // share one entity key.
            migrationBuilder.CreateIndex(
                name: "ix_experiences_entity_key",
                table: "experiences",
                column: "entity_key");

            // Partial index holding only rows whose is_embedded flag is 0; SQLite uses it only for
            // queries whose WHERE clause implies is_embedded = false, and rows leave the index as
            // soon as the flag is set to 1.
            migrationBuilder.CreateIndex(
                name: "ix_experiences_unembedded",
                table: "experiences",
                column: "is_embedded",
                filter: "is_embedded = false");

            // Plain index on updated_at for time-ordered scans over every experience.
            migrationBuilder.CreateIndex(
                name: "ix_experiences_updated",
                table: "experiences",
                column: "updated_at");

            // (tenant_id, focus_key) matches the first two key columns, so listing every
            // attachment of one focus can read a contiguous index range.
            migrationBuilder.CreateIndex(
                name: "idx_focus_attachments_focus",
                table: "focus_attachments",
                columns: new[] { "tenant_id", "focus_key" });

            // Indexing parent_snapshot lets the snapshots that follow a given snapshot be found by
            // value without a scan.
            migrationBuilder.CreateIndex(
                name: "idx_focus_snapshots_chain",
                table: "focus_snapshots",
                column: "parent_snapshot");

            // An empty descending array tells EF Core that every column of the index is sorted
            // descending, so committed_at is kept newest first in this index.
            migrationBuilder.CreateIndex(
                name: "idx_focus_snapshots_committed",
                table: "focus_snapshots",
                column: "committed_at",
                descending: new bool[0]);

            // Plain index on focus_key for selecting every snapshot of one focus.
            migrationBuilder.CreateIndex(
                name: "idx_focus_snapshots_key",
                table: "focus_snapshots",
                column: "focus_key");

            // (tenant_id, aggregate_key) finds activity rows by the string key within a tenant.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_activity_key",
                table: "inbox_activity",
                columns: new[] { "tenant_id", "aggregate_key" });

            // (tenant_id, aggregate_id, at) returns the activity of one aggregate already ordered
            // by time.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_activity_timeline",
                table: "inbox_activity",
                columns: new[] { "tenant_id", "aggregate_id", "at" });

            // Unique on tenant and content type: a second override for ("t1", "x") is rejected,
            // while ("t2", "x") is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_event_type_overrides_tenant_id_content_type",
                table: "inbox_event_type_overrides",
                columns: new[] { "tenant_id", "content_type" },
                unique: true);

            // Column order tenant, user, status, priority, created_at lets a query fixing tenant,
            // user and status read items grouped by priority and then by creation time; since
            // priority is text, that grouping follows string order.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_active",
                table: "inbox_items",
                columns: new[] { "tenant_id", "user_id", "status", "priority", "created_at" });

            // Unique only among rows with a non-null aggregate_key and a NULL parent_item_id. Two
            // top-level items with tenant "t1" and key "k" conflict, while a child item carrying
            // key "k" and a parent id sits outside the index and is accepted, as is any row whose
            // aggregate_key is NULL.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_aggregate",
                table: "inbox_items",
                columns: new[] { "tenant_id", "aggregate_key" },
                unique: true,
                filter: "aggregate_key IS NOT NULL AND parent_item_id IS NULL");

            // Rows with a NULL source_id are left out, so they never collide. Two items in tenant
            // "t1" with source "s" and source_id "42" conflict, while the same source_id under
            // another source is accepted.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_dedup",
                table: "inbox_items",
                columns: new[] { "tenant_id", "source", "source_id" },
                unique: true,
                filter: "source_id IS NOT NULL");

            // Partial index on expires_at covering only rows whose status is 'pending' or
            // 'acknowledged'; SQLite uses it only when the query's condition implies that status
            // filter, and rows drop out once their status changes.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_escalation",
                table: "inbox_items",
                column: "expires_at",
                filter: "status IN ('pending', 'acknowledged')");

            // Partial index over rows that have a unit_of_work, so rows without one take no space
            // in it and queries must include a non-null condition on unit_of_work for it to be
            // used.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_unit_of_work",
                table: "inbox_items",
                columns: new[] { "tenant_id", "unit_of_work" },
                filter: "unit_of_work IS NOT NULL");

            // (tenant_id, enabled) selects the enabled or disabled rules of one tenant.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_rules_tenant_id_enabled",
                table: "inbox_rules",
                columns: new[] { "tenant_id", "enabled" });

            // (tenant_id, priority) returns one tenant's rules already ordered by the integer
            // priority.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_rules_tenant_id_priority",
                table: "inbox_rules",
                columns: new[] { "tenant_id", "priority" });

            // Status first, then RetryCount and CreatedAt: a query fixing Status and RetryCount
            // reads entries in CreatedAt order. LockedUntil and RetryAfter are not in the index,
            // so conditions on them are checked row by row after the index lookup.
            migrationBuilder.CreateIndex(
                name: "IX_OutboxEntries_Pending",
                table: "OutboxEntries",
                columns: new[] { "Status", "RetryCount", "CreatedAt" });

            // tenant_id is also the first key column of saga_definitions, so this separate index
            // covers the same lookup by tenant alone.
            migrationBuilder.CreateIndex(
                name: "ix_saga_definitions_tenant",
                table: "saga_definitions",
                column: "tenant_id");

            // Finds all events of one saga; their order comes from seq, not from this index.
            migrationBuilder.CreateIndex(
                name: "ix_saga_events_saga_id",
                table: "saga_events",
                column: "saga_id");

            // Plain index on created_at for time-range listings across tenants.
            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_created_at",
                table: "saga_instances",
                column: "created_at");

            // session_id is nullable, and rows with NULL session are still indexed under the
            // tenant.
            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_tenant_session",
                table: "saga_instances",
                columns: new[] { "tenant_id", "session_id" });

            // (tenant_id, status) selects one tenant's instances in a given status.
            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_tenant_status",
                table: "saga_instances",
                columns: new[] { "tenant_id", "status" });

            // Single-column index on classified_at for scans by time over all tenants.
            migrationBuilder.CreateIndex(
                name: "ix_silent_events_classified_at",
                table: "silent_events",
                column: "classified_at");

            // (tenant_id, source, classified_at) gives one tenant's events from one source in time
            // order.
            migrationBuilder.CreateIndex(
                name: "ix_silent_events_tenant_source_time",
                table: "silent_events",
                columns: new[] { "tenant_id", "source", "classified_at" });

            // Unique on tenant_id alone, so inserting a second language row for a tenant fails and
            // a change must update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_tenant_languages_tenant_id",
                table: "tenant_languages",
                column: "tenant_id",
                unique: true);

            // Unique on tenant_id, added to the id key, so two tenant rows with different ids but
            // the same tenant_id are rejected.
            migrationBuilder.CreateIndex(
                name: "ix_tenants_tenant_id",
                table: "tenants",
                column: "tenant_id",
                unique: true);

            // (enabled, name) serves lookups of tools by name among the enabled or the disabled
            // set; not unique, so names may repeat.
            migrationBuilder.CreateIndex(
                name: "ix_tool_definitions_enabled_name",
                table: "tool_definitions",
                columns: new[] { "enabled", "name" });

            // (enabled, category, usage_count) lets one category of enabled tools be read already
            // ordered by usage_count.
            migrationBuilder.CreateIndex(
                name: "ix_tool_definitions_list",
                table: "tool_definitions",
                columns: new[] { "enabled", "category", "usage_count" });

            // Unique per tenant and user: ("t1", "u1") may exist once, while ("t2", "u1") is a
            // different row.
            migrationBuilder.CreateIndex(
                name: "IX_user_languages_tenant_id_user_id",
                table: "user_languages",
                columns: new[] { "tenant_id", "user_id" },
                unique: true);

            // Applies only where correlation_id is not NULL: a second row with the same ledger,
            // correlation id and content type is rejected, while rows with NULL correlation ids
            // are never compared.
            migrationBuilder.CreateIndex(
                name: "ix_version_bump_log_semantic",
                table: "version_bump_log",
                columns: new[] { "ledger_id", "correlation_id", "content_type" },
                unique: true,
                filter: "correlation_id IS NOT NULL");

            // All four columns are required and the index has no filter, so every row counts: the
            // same ledger, line, trigger item and rule can be logged only once, and a second
            // insert with those values fails.
            migrationBuilder.CreateIndex(
                name: "ix_version_bump_log_trigger",
                table: "version_bump_log",
                columns: new[] { "ledger_id", "line", "trigger_item_id", "rule_id" },
                unique: true);

            // One ledger per tenant, work unit and line; since is_deleted rows stay in the table
            // and the index has no filter, a deleted ledger still blocks a new row with the same
            // three values.
            migrationBuilder.CreateIndex(
                name: "ix_version_ledgers_work_unit_line",
                table: "version_ledgers",
                columns: new[] { "tenant_id", "work_unit_id", "line" },
                unique: true);

            // Unique per tenant and work unit, but because SQLite treats NULLs as distinct in
            // unique indexes, several rows of one tenant with a NULL work_unit_id do not collide.
            migrationBuilder.CreateIndex(
                name: "ix_version_policies_tenant_work_unit",
                table: "version_policies",
                columns: new[] { "tenant_id", "work_unit_id" },
                unique: true);

            // All three columns are required, so each tenant can hold just one rule for a given
            // source and content type.
            migrationBuilder.CreateIndex(
                name: "ix_version_rules_tenant_source_type",
                table: "version_rules",
                columns: new[] { "tenant_id", "source", "content_type" },
                unique: true);

            // TenantId is indexed but not unique, so one tenant can own many registrations while
            // each SourceId stays unique through the key.
            migrationBuilder.CreateIndex(
                name: "IX_WebhookRegistrations_TenantId",
                table: "WebhookRegistrations",
                column: "TenantId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the tables in the same order Up created them; with no foreign keys between
            // them the order raises no constraint error, and SQLite removes each table's indexes,
            // unique and partial ones included, along with it. Every stored row is lost.
            migrationBuilder.DropTable(
                name: "agent_threads");

            migrationBuilder.DropTable(
                name: "audit_events");

            migrationBuilder.DropTable(
                name: "consent_rule_events");

            migrationBuilder.DropTable(
                name: "conversation_caches");

            migrationBuilder.DropTable(
                name: "DeadLetterMessages");

            // Dropping Events removes every stored event and the unique (AggregateId,
            // AggregateVersion) index together.
            migrationBuilder.DropTable(
                name: "Events");

            migrationBuilder.DropTable(
                name: "experience_categories");

            migrationBuilder.DropTable(
                name: "experience_pso");

            migrationBuilder.DropTable(
                name: "experiences");

            migrationBuilder.DropTable(
                name: "focus_attachments");

            migrationBuilder.DropTable(
                name: "focus_snapshots");

            migrationBuilder.DropTable(
                name: "inbox_activity");

            migrationBuilder.DropTable(
                name: "inbox_event_type_overrides");

            // inbox_items goes with its filtered unique indexes, so a later Up rebuilds them on an
            // empty table with no old rows to conflict.
            migrationBuilder.DropTable(
                name: "inbox_items");

            migrationBuilder.DropTable(
                name: "inbox_lifecycle_status");

            migrationBuilder.DropTable(
                name: "inbox_rules");

            migrationBuilder.DropTable(
                name: "lifecycle_scheme_versions");

            migrationBuilder.DropTable(
                name: "OutboxEntries");

            migrationBuilder.DropTable(
                name: "saga_definitions");

            // saga_events and its autoincrement seq column are removed with all their rows.
            migrationBuilder.DropTable(
                name: "saga_events");

            migrationBuilder.DropTable(
                name: "saga_instances");

            migrationBuilder.DropTable(
                name: "silent_events");

            migrationBuilder.DropTable(
                name: "tenant_languages");

            migrationBuilder.DropTable(
                name: "tenants");

            migrationBuilder.DropTable(
                name: "tool_definitions");

            migrationBuilder.DropTable(
                name: "user_languages");

            migrationBuilder.DropTable(
                name: "validation_rule_versions");

            // The bump log's two unique indexes go with the table, so entries recorded before the
            // drop no longer block new ones after Up runs again.
            migrationBuilder.DropTable(
                name: "version_bump_log");

            migrationBuilder.DropTable(
                name: "version_ledgers");

            migrationBuilder.DropTable(
                name: "version_policies");

            migrationBuilder.DropTable(
                name: "version_rules");

            // The stored webhook registrations, including their Secret and ApiKey text, are
            // deleted with this table.
            migrationBuilder.DropTable(
                name: "WebhookRegistrations");
        }
    }
}
