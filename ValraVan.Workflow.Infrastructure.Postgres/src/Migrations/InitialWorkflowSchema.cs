/*
 * Up creates six tables with single or composite primary keys and secondary indexes, and Down
 * drops them again. Column names follow the same snake_case rule as WorkflowDbContext.SnakeCase,
 * so TriggerFilter becomes trigger_filter. Serialized documents are jsonb, saga times are bigint
 * Unix milliseconds, and other times are timestamp with time zone. No foreign keys join the
 * tables: a token or suspension refers to its case only through an equal case_id value. The
 * DbContext and Migration attributes bind the class to WorkflowDbContext, and EF Core's migrator
 * orders migrations by that id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Creates the workflow tables as they stood before the later migrations: <c>case_instance</c> /
    /// <c>case_token</c> (renamed later), <c>process_suspension</c> without its saga, expiry and child
    /// columns, <c>process_definition</c>, <c>automation_rule</c> and <c>saga_instance</c>.
    /// </summary>
    [DbContext(typeof(WorkflowDbContext))]
    [Migration("20260801000000_InitialWorkflowSchema")]
    public class InitialWorkflowSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keyed by saga type plus correlation id, so one correlation id can hold one row per
            // saga type. created_at and updated_at are bigint because WorkflowDbContext converts
            // saga DateTimeOffset values to Unix milliseconds. data holds the saga state as raw
            // bytes.
            migrationBuilder.CreateTable(
                name: "saga_instance",
                columns: table => new
                {
                    saga_type = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    correlation_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    version = table.Column<int>(type: "integer", nullable: false),
                    is_complete = table.Column<bool>(type: "boolean", nullable: false),
                    data = table.Column<byte[]>(type: "bytea", nullable: false),
                    created_at = table.Column<long>(type: "bigint", nullable: false),
                    updated_at = table.Column<long>(type: "bigint", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_saga_instance", x => new { x.saga_type, x.correlation_id }));

            // is_complete leads, so a query for incomplete sagas bounded or ordered by updated_at
            // can use this index. The name equals the one WorkflowDbContext declares, which keeps
            // the model and the schema in step.
            migrationBuilder.CreateIndex(
                name: "ix_saga_instance_stale", table: "saga_instance", columns: new[] { "is_complete", "updated_at" });

            // One row per tenant and rule id: the same id may appear under several tenants, but a
            // second insert under one tenant fails on PK_automation_rule. trigger_kind and
            // trigger_filter repeat values of the rule stored whole in rule_json, so SQL can
            // filter rules without reading the JSON. trigger_filter is nullable, matching string?
            // on AutomationRuleRow.
            migrationBuilder.CreateTable(
                name: "automation_rule",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    enabled = table.Column<bool>(type: "boolean", nullable: false),
                    trigger_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    trigger_filter = table.Column<string>(type: "text", nullable: true),
                    rule_json = table.Column<string>(type: "jsonb", nullable: false),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_automation_rule", x => new { x.tenant_id, x.id }));

            // trigger_kind leads, so a filter on kind, or on kind and enabled together, can use
            // the index; a filter on enabled alone gains little from it.
            migrationBuilder.CreateIndex(
                name: "ix_automation_rule_kind_enabled", table: "automation_rule", columns: new[] { "trigger_kind", "enabled" });

            // Unlike the other tables, tenant_id here is nullable, matching
            // WorkflowInstanceRow.TenantId. status stores an enum as its integer, and token_count
            // and suspended_count are counts kept on the row. participants_json may not be null;
            // the row class defaults it to an empty JSON object.
            migrationBuilder.CreateTable(
                name: "case_instance",
                columns: table => new
                {
                    case_id = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    tenant_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    definition_key = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    definition_version = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    token_count = table.Column<int>(type: "integer", nullable: false),
                    suspended_count = table.Column<int>(type: "integer", nullable: false),
                    started_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    last_event_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    failure_reason = table.Column<string>(type: "text", nullable: true),
                    participants_json = table.Column<string>(type: "jsonb", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_case_instance", x => x.case_id));

            // Leads with tenant_id so one tenant's cases can be listed by recency without a scan.
            migrationBuilder.CreateIndex(
                name: "ix_case_instance_tenant_last_event", table: "case_instance", columns: new[] { "tenant_id", "last_event_at" });
            // Same leading column, for filtering one tenant's cases by status.
            migrationBuilder.CreateIndex(
                name: "ix_case_instance_tenant_status", table: "case_instance", columns: new[] { "tenant_id", "status" });

            // Token ids are unique only within their case, hence the (case_id, token_id) key;
            // token_id is bigint, the same type as process_suspension.token_id.
            // suspended_request_id is nullable and has the 200-character length of
            // process_suspension.request_id.
            migrationBuilder.CreateTable(
                name: "case_token",
                columns: table => new
                {
                    case_id = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    token_id = table.Column<long>(type: "bigint", nullable: false),
                    node = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    scope = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    suspended = table.Column<bool>(type: "boolean", nullable: false),
                    suspended_request_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                },
                constraints: table => table.PrimaryKey("PK_case_token", x => new { x.case_id, x.token_id }));

            migrationBuilder.CreateIndex(name: "ix_case_token_case", table: "case_token", column: "case_id");
            // Lets tokens be found by the node they sit on, across all cases.
            migrationBuilder.CreateIndex(name: "ix_case_token_node", table: "case_token", column: "node");

            // The version is part of the key, so each version of a definition is its own row.
            // Writing an existing (tenant_id, key, version) again fails instead of overwriting it.
            migrationBuilder.CreateTable(
                name: "process_definition",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    key = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    version = table.Column<int>(type: "integer", nullable: false),
                    retired = table.Column<bool>(type: "boolean", nullable: false),
                    definition_json = table.Column<string>(type: "jsonb", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_process_definition", x => new { x.tenant_id, x.key, x.version }));

            // Serves reading all versions of one key within a tenant, for example to pick the
            // highest.
            migrationBuilder.CreateIndex(
                name: "ix_process_definition_tenant_key", table: "process_definition", columns: new[] { "tenant_id", "key" });

            // Keyed by request_id alone, so a request id must be unique across all cases, not just
            // within one. The other columns record the case, transition, effect position and token
            // each suspension belongs to, and the request itself is kept as jsonb.
            migrationBuilder.CreateTable(
                name: "process_suspension",
                columns: table => new
                {
                    request_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    case_id = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    transition_id = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    effect_index = table.Column<int>(type: "integer", nullable: false),
                    token_id = table.Column<long>(type: "bigint", nullable: false),
                    envelope_json = table.Column<string>(type: "jsonb", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                },
                constraints: table => table.PrimaryKey("PK_process_suspension", x => x.request_id));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables drop in reverse of their creation order. Up declares no foreign keys, so no
            // drop depends on another running first. Dropping a table also removes its indexes and
            // primary key, so no DropIndex calls are needed.
            migrationBuilder.DropTable(name: "process_suspension");
            migrationBuilder.DropTable(name: "process_definition");
            migrationBuilder.DropTable(name: "case_token");
            migrationBuilder.DropTable(name: "case_instance");
            migrationBuilder.DropTable(name: "automation_rule");
            migrationBuilder.DropTable(name: "saga_instance");
        }
    }
}
