/*
 * Adds a nullable varchar(400) child_case_id column to process_suspension when upgrading and drops
 * it when downgrading. BuildTargetModel records the whole EF Core model as it stands once this
 * migration has run, and EF Core compares that snapshot against the live model when it scaffolds
 * the next migration. The snapshot maps six entities: saga instances, automation rules, workflow
 * instances, workflow tokens, process definitions and suspensions. It still uses the case_instance
 * and case_token names, which RenameCaseTablesToWorkflow changes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Adds the suspended-case child link to <c>process_suspension</c>.
    /// </summary>
    /// <remarks>
    /// Migration-dev-DB only — the standing at-upgrade <c>valravan-migrate</c> step is the production
    /// path. The column is additive and nullable: a suspension created before this lands gets NULL.
    /// </remarks>
    [DbContext(typeof(WorkflowDbContext))]
    [Migration("20260810154829_AddSuspensionChildCase")]
    public class AddSuspensionChildCase : Migration
    {
        /// <summary>
        /// Up only adds the column and never fills it. Its 400-character limit equals the case_id
        /// limit on case_instance, so any case id that fits a workflow row also fits here as a
        /// child link.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The type string and maxLength agree with the ChildCaseId property in the snapshot
            // below. If one of them changes without the other, the next scaffolded migration will
            // contain a spurious alter.
            migrationBuilder.AddColumn<string>(
                name: "child_case_id",
                table: "process_suspension",
                type: "character varying(400)",
                maxLength: 400,
                nullable: true);
        }

        /// <summary>
        /// Rolling back deletes the column together with every child link stored since Up ran, and
        /// those links can't be recovered by running Up again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "child_case_id",
                table: "process_suspension");
        }

        /// <summary>
        /// This target model has to match the DbContext's mapping as it was at this point. If a
        /// property here drifts, later migrations come out with wrong diffs.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 is PostgreSQL's maximum identifier length, and EF Core shortens any generated
            // identifier longer than that.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the provider's strategy for integer columns that the
            // model marks as store-generated.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // A saga row is identified by the pair of type and correlation id, so the same
            // correlation id can appear once under each saga type.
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

                    // The saga timestamps are stored as bigint, whereas the other tables use
                    // timestamp with time zone.
                    b.Property<long>("CreatedAt")
                        .HasColumnType("bigint")
                        .HasColumnName("created_at");

                    // Required, so the serialized saga state can never be NULL.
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

                    b.HasKey("SagaType", "CorrelationId");

                    // The index leads with IsComplete, so a query that fixes the completion flag
                    // can range or sort over UpdatedAt within a single index scan.
                    b.HasIndex("IsComplete", "UpdatedAt")
                        .HasDatabaseName("ix_saga_instance_stale");

                    // Passing a null schema puts the table in the connection's default schema. The
                    // same holds for every ToTable call below.
                    b.ToTable("saga_instance", (string)null);
                });

            // Automation rule ids are unique only within a tenant, because the key is (TenantId,
            // Id).
            modelBuilder.Entity("ValraVan.Process.Infrastructure.Postgres.AutomationRuleRow", b =>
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

                    // jsonb stores the rule in parsed form, so the database rejects malformed JSON
                    // when the row is written.
                    b.Property<string>("RuleJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("rule_json");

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

                    b.HasKey("TenantId", "Id");

                    // Supports looking up the rules of one trigger kind by their enabled flag,
                    // across all tenants.
                    b.HasIndex("TriggerKind", "Enabled")
                        .HasDatabaseName("ix_automation_rule_kind_enabled");

                    b.ToTable("automation_rule", (string)null);
                });

            modelBuilder.Entity("ValraVan.Process.Infrastructure.Postgres.WorkflowInstanceRow", b =>
                {
                    // The CLR property is WorkflowId, but the column stays case_id, and the
                    // suspension and token tables use the same column name.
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

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    // SuspendedCount and TokenCount are plain integers with no check constraints
                    // at the database level.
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

                    b.HasKey("WorkflowId");

                    // Both instance indexes lead with TenantId, so they serve per-tenant queries
                    // filtered by last event time or by status.
                    b.HasIndex("TenantId", "LastEventAt")
                        .HasDatabaseName("ix_case_instance_tenant_last_event");

                    b.HasIndex("TenantId", "Status")
                        .HasDatabaseName("ix_case_instance_tenant_status");

                    b.ToTable("case_instance", (string)null);
                });

            modelBuilder.Entity("ValraVan.Process.Infrastructure.Postgres.WorkflowTokenRow", b =>
                {
                    // Token ids are unique only within a single workflow, because the key is
                    // (WorkflowId, TokenId).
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

                    // Nullable, with the same 200-character limit as
                    // process_suspension.request_id.
                    b.Property<string>("SuspendedRequestId")
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("suspended_request_id");

                    b.HasKey("WorkflowId", "TokenId");

                    b.HasIndex("WorkflowId")
                        .HasDatabaseName("ix_case_token_case");

                    b.HasIndex("Node")
                        .HasDatabaseName("ix_case_token_node");

                    b.ToTable("case_token", (string)null);
                });

            modelBuilder.Entity("ValraVan.Process.Infrastructure.Postgres.WorkflowDefinitionRow", b =>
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

                    // Each version of a definition is its own row. The (TenantId, Key) index below
                    // covers fetching every version of one key.
                    b.HasKey("TenantId", "Key", "Version");

                    b.HasIndex("TenantId", "Key")
                        .HasDatabaseName("ix_process_definition_tenant_key");

                    b.ToTable("process_definition", (string)null);
                });

            // A suspension is keyed by its request id alone, so request ids have to be unique
            // across all tenants and workflows.
            modelBuilder.Entity("ValraVan.Process.Infrastructure.Postgres.SuspensionRow", b =>
                {
                    b.Property<string>("RequestId")
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("request_id");

                    b.Property<string>("WorkflowId")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("character varying(400)")
                        .HasColumnName("case_id");

                    // Unlike WorkflowId above, this property has no IsRequired, which keeps the
                    // column nullable to match what Up creates.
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

                    // DateTime? makes the expiry optional, and a NULL value here means the
                    // suspension has no deadline.
                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    // Same 256-character limit as saga_instance.correlation_id. No foreign key
                    // links the two tables.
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

                    // This is a partial index. Rows with a NULL expiry are left out of it, and a
                    // query can use it only when its WHERE clause implies expires_at IS NOT NULL.
                    // A condition such as expires_at < some time implies it.
                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_process_suspension_expires_at")
                        .HasFilter("expires_at IS NOT NULL");

                    b.ToTable("process_suspension", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
