/*
 * Records the PostgreSQL schema that WorkflowDbContext maps to: six tables for saga state,
 * automation rules, workflow instances, their tokens, versioned definitions and suspensions. When
 * a new migration is added, EF Core compares this recorded model with the current one, and the
 * differences become that migration's steps. BuildModel names each entity by its CLR type name as
 * a string, then declares its columns, primary key, indexes and table. It declares no foreign
 * keys, so the tables relate only through shared values such as the case_id column.
 */
using Dispatch.IO.Saga.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Ties this snapshot to WorkflowDbContext, so the migrations tooling picks it for that context
    /// even when other contexts share the assembly.
    /// </summary>
    [DbContext(typeof(WorkflowDbContext))]
    internal class WorkflowDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // 63 matches PostgreSQL's limit on identifier length, which EF uses when it shortens
            // names for keys and indexes.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the strategy for any column EF treats as
            // store-generated, so explicit values can still be inserted into such columns.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // This entity comes from the Dispatch.IO.Saga.EfCore library, so its table is created
            // and migrated alongside the workflow tables in the same context.
            modelBuilder.Entity("Dispatch.IO.Saga.EfCore.SagaInstanceEntity", b =>
            {
                b.Property<string>("SagaType")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .HasColumnName("saga_type");

                b.Property<string>("CorrelationId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .HasColumnName("correlation_id");

                // The saga timestamps are stored as plain bigint values, unlike the timestamp with
                // time zone columns in the other tables.
                b.Property<long>("CreatedAt")
                    .HasColumnType("bigint")
                    .HasColumnName("created_at");

                // IsRequired makes data NOT NULL; bytea stores the payload as raw bytes that the
                // database does not interpret.
                b.Property<byte[]>("Data")
                    .IsRequired()
                    .HasColumnType("bytea")
                    .HasColumnName("data");

                b.Property<bool>("IsComplete")
                    .HasColumnType("boolean")
                    .HasColumnName("is_complete");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("bigint")
                    .HasColumnName("updated_at");

                b.Property<int>("Version")
                    .HasColumnType("integer")
                    .HasColumnName("version");

                // The composite key lets one CorrelationId appear once per SagaType: ("A",
                // "order-1") and ("B", "order-1") are two rows, while a second ("A", "order-1")
                // insert fails.
                b.HasKey("SagaType", "CorrelationId");

                // Column order matters: the index serves a filter on is_complete combined with a
                // range or sort on updated_at, but not a lookup on updated_at alone.
                b.HasIndex("IsComplete", "UpdatedAt")
                    .HasDatabaseName("ix_saga_instance_stale");

                // The null schema leaves the table in the database's default schema.
                b.ToTable("saga_instance", (string)null);
            });

            modelBuilder.Entity("ValraVan.Workflow.Infrastructure.Postgres.AutomationRuleRow", b =>
            {
                b.Property<string>("TenantId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("tenant_id");

                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("id");

                b.Property<bool>("Enabled")
                    .HasColumnType("boolean")
                    .HasColumnName("enabled");

                b.Property<string>("RuleJson")
                    .IsRequired()
                    .HasColumnType("jsonb")
                    .HasColumnName("rule_json");

                // With nullable reference types disabled and no IsRequired, trigger_filter accepts
                // NULL, whereas value-type columns such as enabled are NOT NULL.
                b.Property<string>("TriggerFilter")
                    .HasColumnType("text")
                    .HasColumnName("trigger_filter");

                b.Property<string>("TriggerKind")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .HasColumnName("trigger_kind");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("updated_at");

                // Rule ids are unique only within a tenant, so two tenants can each hold a rule
                // with the same Id.
                b.HasKey("TenantId", "Id");

                // Leads with trigger_kind, so lookups by kind alone or by kind plus enabled can
                // both use it.
                b.HasIndex("TriggerKind", "Enabled")
                    .HasDatabaseName("ix_automation_rule_kind_enabled");

                b.ToTable("automation_rule", (string)null);
            });

            modelBuilder.Entity("ValraVan.Workflow.Infrastructure.Postgres.WorkflowInstanceRow", b =>
            {
                // The WorkflowId property is stored in a column named case_id; the token and
                // suspension tables use the same name and length 400 for their workflow reference.
                b.Property<string>("WorkflowId")
                    .HasMaxLength(400)
                    .HasColumnType("character varying(400)")
                    .HasColumnName("case_id");

                b.Property<string>("DefinitionKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("definition_key");

                b.Property<int>("DefinitionVersion")
                    .HasColumnType("integer")
                    .HasColumnName("definition_version");

                b.Property<string>("FailureReason")
                    .HasColumnType("text")
                    .HasColumnName("failure_reason");

                b.Property<DateTime>("LastEventAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("last_event_at");

                b.Property<string>("ParticipantsJson")
                    .IsRequired()
                    .HasColumnType("jsonb")
                    .HasColumnName("participants_json");

                b.Property<DateTime>("StartedAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("started_at");

                // Status is kept as an integer, so the numeric value of each status must stay
                // stable once rows exist.
                b.Property<int>("Status")
                    .HasColumnType("integer")
                    .HasColumnName("status");

                b.Property<int>("SuspendedCount")
                    .HasColumnType("integer")
                    .HasColumnName("suspended_count");

                b.Property<string>("TenantId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("tenant_id");

                b.Property<int>("TokenCount")
                    .HasColumnType("integer")
                    .HasColumnName("token_count");

                // Keyed by case_id alone, unlike rules and definitions, so a case id is unique
                // across all tenants.
                b.HasKey("WorkflowId");

                b.HasIndex("TenantId", "LastEventAt")
                    .HasDatabaseName("ix_workflow_instance_tenant_last_event");

                // Both instance indexes lead with tenant_id, keeping per-tenant queries by recency
                // or by status off a full table scan.
                b.HasIndex("TenantId", "Status")
                    .HasDatabaseName("ix_workflow_instance_tenant_status");

                b.ToTable("workflow_instance", (string)null);
            });

            modelBuilder.Entity("ValraVan.Workflow.Infrastructure.Postgres.WorkflowTokenRow", b =>
            {
                b.Property<string>("WorkflowId")
                    .HasMaxLength(400)
                    .HasColumnType("character varying(400)")
                    .HasColumnName("case_id");

                b.Property<long>("TokenId")
                    .HasColumnType("bigint")
                    .HasColumnName("token_id");

                b.Property<string>("Node")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("node");

                b.Property<string>("Scope")
                    .IsRequired()
                    .HasMaxLength(400)
                    .HasColumnType("character varying(400)")
                    .HasColumnName("scope");

                b.Property<bool>("Suspended")
                    .HasColumnType("boolean")
                    .HasColumnName("suspended");

                // Nullable and sized like process_suspension.request_id, so a token can point at
                // at most one suspension request.
                b.Property<string>("SuspendedRequestId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("suspended_request_id");

                // Token ids are unique only within a case: ("c1", 1) and ("c2", 1) coexist.
                b.HasKey("WorkflowId", "TokenId");

                b.HasIndex("WorkflowId")
                    .HasDatabaseName("ix_workflow_token_case");

                b.HasIndex("Node")
                    .HasDatabaseName("ix_workflow_token_node");

                b.ToTable("workflow_token", (string)null);
            });

            modelBuilder.Entity("ValraVan.Workflow.Infrastructure.Postgres.WorkflowDefinitionRow", b =>
            {
                b.Property<string>("TenantId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("tenant_id");

                b.Property<string>("Key")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("key");

                b.Property<int>("Version")
                    .HasColumnType("integer")
                    .HasColumnName("version");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("created_at");

                b.Property<string>("DefinitionJson")
                    .IsRequired()
                    .HasColumnType("jsonb")
                    .HasColumnName("definition_json");

                b.Property<bool>("Retired")
                    .HasColumnType("boolean")
                    .HasColumnName("retired");

                // Each version is its own row: ("t1", "onboard", 1) and ("t1", "onboard", 2) both
                // stay stored, and the retired flag marks rows without deleting them.
                b.HasKey("TenantId", "Key", "Version");

                b.HasIndex("TenantId", "Key")
                    .HasDatabaseName("ix_process_definition_tenant_key");

                b.ToTable("process_definition", (string)null);
            });

            modelBuilder.Entity("ValraVan.Workflow.Infrastructure.Postgres.SuspensionRow", b =>
            {
                b.Property<string>("RequestId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("request_id");

                // Required here, so every suspension names its case even though no foreign key
                // checks that the case exists.
                b.Property<string>("WorkflowId")
                    .IsRequired()
                    .HasMaxLength(400)
                    .HasColumnType("character varying(400)")
                    .HasColumnName("case_id");

                b.Property<string>("ChildCaseId")
                    .HasMaxLength(400)
                    .HasColumnType("character varying(400)")
                    .HasColumnName("child_case_id");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("created_at");

                b.Property<int>("EffectIndex")
                    .HasColumnType("integer")
                    .HasColumnName("effect_index");

                b.Property<string>("EnvelopeJson")
                    .IsRequired()
                    .HasColumnType("jsonb")
                    .HasColumnName("envelope_json");

                // The only nullable timestamp in the schema; NULL is the one value that leaves
                // expires_at empty.
                b.Property<DateTime?>("ExpiresAt")
                    .HasColumnType("timestamp with time zone")
                    .HasColumnName("expires_at");

                // Sized 256 like saga_instance.correlation_id and left nullable, so only some
                // suspensions carry a saga correlation.
                b.Property<string>("SagaCorrelationId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .HasColumnName("saga_correlation_id");

                b.Property<long>("TokenId")
                    .HasColumnType("bigint")
                    .HasColumnName("token_id");

                b.Property<string>("TransitionId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)")
                    .HasColumnName("transition_id");

                b.HasKey("RequestId");

                // The filter makes this a partial index: a row with expires_at NULL is left out,
                // so only suspensions with an expiry are indexed and scanned by queries ordered on
                // expires_at.
                b.HasIndex("ExpiresAt")
                    .HasFilter("expires_at IS NOT NULL")
                    .HasDatabaseName("ix_process_suspension_expires_at");

                // request_id is the sole key, so each request id can be suspended once across all
                // cases.
                b.ToTable("process_suspension", (string)null);
            });
        }
    }
}
