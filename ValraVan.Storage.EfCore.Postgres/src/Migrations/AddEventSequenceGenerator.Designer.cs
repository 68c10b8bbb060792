using System;
using System.Collections.Generic;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ValraVan.Storage.EfCore.Postgres.Migrations
{
    [DbContext(typeof(ValraVanDbContext))]
    [Migration("20260822011500_AddEventSequenceGenerator")]
    public partial class AddEventSequenceGenerator
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Dispatch.IO.InboxEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("bigint");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<string>("LastError")
                        .HasColumnType("text");

                    b.Property<long?>("LockedUntil")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("integer");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.Property<string>("Metadata")
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<long?>("ProcessedAt")
                        .HasColumnType("bigint");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("bigint");

                    b.Property<int>("RetryCount")
                        .HasColumnType("integer");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_InboxEntries_IdempotencyKey");

                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_InboxEntries_Pending");

                    b.ToTable("InboxEntries");
                });

            modelBuilder.Entity("Dispatch.IO.OutboxEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("CreatedAt")
                        .HasColumnType("bigint");

                    b.Property<string>("Destinations")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<long?>("DispatchedAt")
                        .HasColumnType("bigint");

                    b.Property<string>("DispatchedGateways")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasDefaultValueSql("'[]'");

                    b.Property<string>("LastError")
                        .HasColumnType("text");

                    b.Property<long?>("LockedUntil")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("integer");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.Property<string>("Metadata")
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<long?>("RetryAfter")
                        .HasColumnType("bigint");

                    b.Property<int>("RetryCount")
                        .HasColumnType("integer");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("Status", "RetryCount", "CreatedAt")
                        .HasDatabaseName("IX_OutboxEntries_Pending");

                    b.ToTable("OutboxEntries");
                });

            modelBuilder.Entity("ValraVan.Domain.Aggregates.Experience", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.PrimitiveCollection<List<string>>("AlternativeIds")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("alternative_ids");

                    b.Property<string>("Attribution")
                        .HasColumnType("jsonb")
                        .HasColumnName("attribution");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("category")
                        .HasMaxLength(256);

                    b.PrimitiveCollection<List<string>>("ChildIds")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("child_ids");

                    b.Property<string>("CodeExample")
                        .HasColumnType("text")
                        .HasColumnName("code_example");

                    b.Property<double>("ConfidenceScore")
                        .HasColumnType("double precision")
                        .HasColumnName("confidence_score");

                    b.Property<string>("Context")
                        .HasColumnType("jsonb")
                        .HasColumnName("context");

                    b.Property<string>("Contributors")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("contributors");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("created_by")
                        .HasMaxLength(256);

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("description");

                    b.Property<string>("EmbeddingId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("embedding_id")
                        .HasMaxLength(128);

                    b.Property<string>("EntityKey")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("entity_key")
                        .HasMaxLength(512);

                    b.Property<string>("EventNarrative")
                        .HasColumnType("text")
                        .HasColumnName("event_narrative");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean")
                        .HasColumnName("is_deleted");

                    b.Property<bool>("IsEmbedded")
                        .HasColumnType("boolean")
                        .HasColumnName("is_embedded");

                    b.Property<DateTime?>("LastRecalledAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_recalled_at");

                    b.Property<int>("NegativeFeedbackCount")
                        .HasColumnType("integer")
                        .HasColumnName("negative_feedback_count");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("outcome");

                    b.Property<string>("ParentId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("parent_id")
                        .HasMaxLength(64);

                    b.Property<int>("PositiveFeedbackCount")
                        .HasColumnType("integer")
                        .HasColumnName("positive_feedback_count");

                    b.Property<string>("Problem")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("problem");

                    b.Property<string>("ProjectContext")
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("project_context")
                        .HasMaxLength(1024);

                    b.PrimitiveCollection<List<string>>("RelatedErrors")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("related_errors");

                    b.PrimitiveCollection<List<string>>("RelatedFiles")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("related_files");

                    b.PrimitiveCollection<List<string>>("RelatedTools")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("related_tools");

                    b.Property<string>("Solution")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("solution");

                    b.Property<string>("SupersedesId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("supersedes_id")
                        .HasMaxLength(64);

                    b.PrimitiveCollection<List<string>>("Tags")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("tags");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("title")
                        .HasMaxLength(1024);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<int>("UsageCount")
                        .HasColumnType("integer")
                        .HasColumnName("usage_count");

                    b.Property<long>("Version")
                        .HasColumnType("bigint")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("EntityKey")
                        .HasDatabaseName("ix_experiences_entity_key");

                    b.HasIndex("IsEmbedded")
                        .HasFilter("is_embedded = false")
                        .HasDatabaseName("ix_experiences_unembedded");

                    b.HasIndex("UpdatedAt")
                        .HasDatabaseName("ix_experiences_updated");

                    b.HasIndex("Category", "UpdatedAt")
                        .HasDatabaseName("ix_experiences_category_updated");

                    b.ToTable("experiences", (string)null);
                });

            modelBuilder.Entity("ValraVan.Domain.Aggregates.VersionLedger", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("id")
                        .HasMaxLength(128);

                    b.Property<string>("BoundBranch")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("bound_branch")
                        .HasMaxLength(256);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean")
                        .HasColumnName("is_deleted");

                    b.Property<string>("LastFinalized")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("last_finalized")
                        .HasMaxLength(64);

                    b.Property<DateTime?>("LastFinalizedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_finalized_at");

                    b.Property<string>("LastReleaseAnchorSha")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("last_release_anchor_sha")
                        .HasMaxLength(64);

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("line")
                        .HasMaxLength(64);

                    b.Property<int>("PendingMajor")
                        .HasColumnType("integer")
                        .HasColumnName("pending_major");

                    b.Property<int>("PendingMinor")
                        .HasColumnType("integer")
                        .HasColumnName("pending_minor");

                    b.Property<int>("PendingPatch")
                        .HasColumnType("integer")
                        .HasColumnName("pending_patch");

                    b.Property<int>("PreReleaseCounter")
                        .HasColumnType("integer")
                        .HasColumnName("prerelease_counter");

                    b.Property<string>("SpawnedFromLine")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("spawned_from_line")
                        .HasMaxLength(64);

                    b.Property<string>("Stage")
                        .IsRequired()
                        .HasColumnType("character varying(16)")
                        .HasColumnName("stage")
                        .HasMaxLength(16);

                    b.Property<bool>("Staged")
                        .HasColumnType("boolean")
                        .HasColumnName("staged");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("character varying(16)")
                        .HasColumnName("line_status")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<long>("Version")
                        .HasColumnType("bigint")
                        .HasColumnName("version");

                    b.Property<string>("WorkUnitId")
                        .IsRequired()
                        .HasColumnType("character varying(384)")
                        .HasColumnName("work_unit_id")
                        .HasMaxLength(384);

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "WorkUnitId", "Line")
                        .IsUnique()
                        .HasDatabaseName("ix_version_ledgers_work_unit_line");

                    b.ToTable("version_ledgers", (string)null);
                });

            modelBuilder.Entity("ValraVan.Domain.Entities.AgentThread", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<string>("AgentSessionId")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("agent_session_id")
                        .HasMaxLength(256);

                    b.Property<string>("AgentType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("agent_type")
                        .HasMaxLength(128);

                    b.Property<string>("Changes")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("changes");

                    b.Property<string>("Config")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("config");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean")
                        .HasColumnName("is_deleted");

                    b.Property<DateTime>("LastActivityAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_activity_at");

                    b.PrimitiveCollection<List<string>>("LinkedExperienceIds")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("linked_experience_ids");

                    b.Property<string>("ProjectPath")
                        .IsRequired()
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("project_path")
                        .HasMaxLength(1024);

                    b.Property<string>("Stats")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("stats");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status")
                        .HasMaxLength(32);

                    b.Property<DateTime?>("SummarizedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("summarized_at");

                    b.Property<string>("Summary")
                        .HasColumnType("text")
                        .HasColumnName("summary");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("character varying(512)")
                        .HasColumnName("title")
                        .HasMaxLength(512);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<int>("UpsertCount")
                        .HasColumnType("integer")
                        .HasColumnName("upsert_count");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("user_id")
                        .HasMaxLength(128);

                    b.Property<long>("Version")
                        .HasColumnType("bigint")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("AgentSessionId", "Status")
                        .HasDatabaseName("ix_agent_threads_session_status");

                    b.HasIndex("Status", "LastActivityAt")
                        .HasDatabaseName("ix_agent_threads_status_activity");

                    b.ToTable("agent_threads", (string)null);
                });

            modelBuilder.Entity("ValraVan.Domain.Entities.ConversationCache", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<int>("AccessCount")
                        .HasColumnType("integer")
                        .HasColumnName("access_count");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("agent_id")
                        .HasMaxLength(256);

                    b.Property<string>("ConversationId")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("conversation_id")
                        .HasMaxLength(256);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("DataType")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("data_type")
                        .HasMaxLength(64);

                    b.Property<DateTime>("ExpiresAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("character varying(512)")
                        .HasColumnName("key")
                        .HasMaxLength(512);

                    b.Property<DateTime?>("LastAccessedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_accessed_at");

                    b.Property<string>("Metadata")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("metadata");

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    b.Property<int>("TtlSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("ttl_seconds");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("value");

                    b.HasKey("Id");

                    b.HasIndex("ExpiresAt")
                        .HasDatabaseName("ix_conversation_caches_expires");

                    b.HasIndex("ConversationId", "Key")
                        .HasDatabaseName("ix_conversation_caches_conv_key");

                    b.ToTable("conversation_caches", (string)null);
                });

            modelBuilder.Entity("ValraVan.Domain.Entities.ExperienceCategory", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<string>("Color")
                        .HasColumnType("character varying(16)")
                        .HasColumnName("color")
                        .HasMaxLength(16);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("description")
                        .HasMaxLength(2000);

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("display_name")
                        .HasMaxLength(256);

                    b.Property<int>("ExperienceCount")
                        .HasColumnType("integer")
                        .HasColumnName("experience_count");

                    b.Property<string>("Icon")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("icon")
                        .HasMaxLength(64);

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name")
                        .HasMaxLength(256);

                    b.Property<string>("ParentId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("parent_id")
                        .HasMaxLength(64);

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer")
                        .HasColumnName("sort_order");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("Name")
                        .HasDatabaseName("ix_experience_categories_name");

                    b.HasIndex("ParentId")
                        .HasDatabaseName("ix_experience_categories_parent");

                    b.ToTable("experience_categories", (string)null);
                });

            modelBuilder.Entity("ValraVan.Domain.Entities.Tenant", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("DatabaseName")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("database_name")
                        .HasMaxLength(256);

                    b.Property<string>("DatabaseRole")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("database_role")
                        .HasMaxLength(256);

                    b.Property<string>("IdentityRealm")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("identity_realm")
                        .HasMaxLength(256);

                    b.Property<string>("SecretNamespace")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("secret_namespace")
                        .HasMaxLength(256);

                    b.Property<string>("Settings")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("settings");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status")
                        .HasMaxLength(32);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("TenantName")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tenant_name")
                        .HasMaxLength(256);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId")
                        .IsUnique()
                        .HasDatabaseName("ix_tenants_tenant_id");

                    b.ToTable("tenants", (string)null);
                });

            modelBuilder.Entity("ValraVan.Webhook.Contracts.WebhookRegistration", b =>
                {
                    b.Property<string>("SourceId")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasMaxLength(32);

                    b.Property<string>("AllowedIpRanges")
                        .HasColumnType("text");

                    b.Property<string>("ApiKey")
                        .HasColumnType("character varying(512)")
                        .HasMaxLength(512);

                    b.Property<string>("ApiKeyHeader")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DeliveryIdHeader")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasMaxLength(256);

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("Secret")
                        .IsRequired()
                        .HasColumnType("character varying(512)")
                        .HasMaxLength(512);

                    b.Property<string>("SignatureHeader")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("TimestampHeader")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("TimestampToleranceSec")
                        .HasColumnType("integer");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("SourceId");

                    b.HasIndex("TenantId");

                    b.ToTable("WebhookRegistrations");
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.DeadLetterMessageEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("character varying(100)")
                        .HasMaxLength(100);

                    b.Property<DateTime>("DeadLetteredAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ExceptionDetails")
                        .HasColumnType("text");

                    b.Property<string>("LastError")
                        .HasColumnType("character varying(2000)")
                        .HasMaxLength(2000);

                    b.Property<string>("MessageData")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("MessageType")
                        .IsRequired()
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<string>("MetadataJson")
                        .HasColumnType("text");

                    b.Property<string>("OriginalMessageId")
                        .IsRequired()
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<DateTime>("OriginalTimestamp")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("character varying(30)")
                        .HasMaxLength(30);

                    b.Property<string>("Resolution")
                        .IsRequired()
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<string>("ResolutionNotes")
                        .HasColumnType("character varying(2000)")
                        .HasMaxLength(2000);

                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("character varying(20)")
                        .HasMaxLength(20);

                    b.Property<int>("TotalAttempts")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("MessageType");

                    b.HasIndex("OriginalMessageId");

                    b.HasIndex("Reason");

                    b.HasIndex("Resolution");

                    b.HasIndex("Resolution", "DeadLetteredAt");

                    b.ToTable("DeadLetterMessages", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.AuditEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("id")
                        .HasMaxLength(32);

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("action")
                        .HasMaxLength(64);

                    b.Property<string>("ActorId")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("actor_id")
                        .HasMaxLength(256);

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("actor_type")
                        .HasMaxLength(32);

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("description");

                    b.Property<long?>("DurationMs")
                        .HasColumnType("bigint")
                        .HasColumnName("duration_ms");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("text")
                        .HasColumnName("error_message");

                    b.Property<string>("IpAddress")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("ip_address")
                        .HasMaxLength(64);

                    b.Property<string>("MetadataJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("metadata_json");

                    b.Property<string>("Operation")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("operation")
                        .HasMaxLength(256);

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("outcome")
                        .HasMaxLength(32);

                    b.Property<string>("ResourceId")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("resource_id")
                        .HasMaxLength(512);

                    b.Property<string>("ResourceType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("resource_type")
                        .HasMaxLength(128);

                    b.Property<string>("SessionId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("session_id")
                        .HasMaxLength(128);

                    b.Property<string>("Source")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("source")
                        .HasMaxLength(256);

                    b.Property<string>("TenantId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("Timestamp")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("timestamp");

                    b.Property<string>("UserAgent")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("user_agent")
                        .HasMaxLength(512);

                    b.HasKey("Id");

                    b.HasIndex("Action", "Timestamp")
                        .HasDatabaseName("ix_audit_events_action_time");

                    b.HasIndex("ActorId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_actor_time");

                    b.HasIndex("TenantId", "Timestamp")
                        .HasDatabaseName("ix_audit_events_tenant_time");

                    b.ToTable("audit_events", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ConsentRuleEventEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("id")
                        .HasMaxLength(32);

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("actor")
                        .HasMaxLength(256);

                    b.Property<string>("Capability")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("capability")
                        .HasMaxLength(512);

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("event_type")
                        .HasMaxLength(32);

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    b.Property<string>("Level")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("level")
                        .HasMaxLength(32);

                    b.Property<DateTime>("OccurredAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("occurred_at");

                    b.Property<string>("Operation")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("operation")
                        .HasMaxLength(64);

                    b.Property<string>("OperationString")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("operation_string")
                        .HasMaxLength(512);

                    b.Property<string>("PluginName")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("plugin_name")
                        .HasMaxLength(256);

                    b.Property<string>("RuleJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("rule_json");

                    b.Property<string>("Source")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("source")
                        .HasMaxLength(32);

                    b.Property<string>("Surface")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("surface")
                        .HasMaxLength(64);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.HasKey("Id");

                    b.HasIndex("Actor", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_actor_time");

                    b.HasIndex("TenantId", "OccurredAt")
                        .HasDatabaseName("ix_consent_rule_events_tenant_time");

                    b.ToTable("consent_rule_events", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.EventTypeOverrideEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Behavior")
                        .IsRequired()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("behavior")
                        .HasMaxLength(32);

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("character varying(200)")
                        .HasColumnName("content_type")
                        .HasMaxLength(200);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ContentType")
                        .IsUnique();

                    b.ToTable("inbox_event_type_overrides", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ExperiencePsoEntity", b =>
                {
                    b.Property<string>("ExperienceId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("experience_id")
                        .HasMaxLength(64);

                    b.Property<DateTime>("ExtractedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("extracted_at");

                    b.Property<string>("PsoJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("pso");

                    b.HasKey("ExperienceId");

                    b.ToTable("experience_pso", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationContractEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("id")
                        .HasMaxLength(128);

                    b.Property<string>("Document")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("document");

                    b.Property<bool>("FullySigned")
                        .HasColumnType("boolean")
                        .HasColumnName("fully_signed");

                    b.Property<string>("PartyA")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("party_a")
                        .HasMaxLength(128);

                    b.Property<string>("PartyB")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("party_b")
                        .HasMaxLength(128);

                    b.Property<DateTime>("RecordedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("recorded_at");

                    b.Property<DateTime>("ValidFrom")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("valid_from");

                    b.Property<DateTime>("ValidUntil")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("valid_until");

                    b.Property<int>("Version")
                        .HasColumnType("integer")
                        .HasColumnName("version");

                    b.HasKey("Id");

                    b.HasIndex("PartyA");

                    b.HasIndex("PartyB");

                    b.ToTable("federation_contracts", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FederationPeerEntity", b =>
                {
                    b.Property<string>("Fingerprint")
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<int>("Generation")
                        .HasColumnType("integer");

                    b.Property<byte[]>("IdentityDocument")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<bool>("IsTrusted")
                        .HasColumnType("boolean");

                    b.Property<string>("Label")
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("RevokedReason")
                        .HasColumnType("character varying(500)")
                        .HasMaxLength(500);

                    b.Property<byte[]>("SignaturePublicKey")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<DateTime>("TrustedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Fingerprint");

                    b.HasIndex("IsTrusted");

                    b.ToTable("federation_peers", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusAttachmentEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("FocusKey")
                        .HasColumnType("character varying(200)")
                        .HasColumnName("focus_key")
                        .HasMaxLength(200);

                    b.Property<string>("Name")
                        .HasColumnType("character varying(200)")
                        .HasColumnName("name")
                        .HasMaxLength(200);

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("content");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("created_by")
                        .HasMaxLength(128);

                    b.Property<long>("SizeBytes")
                        .HasColumnType("bigint")
                        .HasColumnName("size_bytes");

                    b.Property<DateTime?>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("TenantId", "FocusKey", "Name");

                    b.HasIndex("TenantId", "FocusKey")
                        .HasDatabaseName("idx_focus_attachments_focus");

                    b.ToTable("focus_attachments", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.FocusSnapshotEntity", b =>
                {
                    b.Property<string>("SnapshotId")
                        .HasColumnType("character varying(36)")
                        .HasColumnName("snapshot_id")
                        .HasMaxLength(36);

                    b.Property<string>("AuditLogJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("audit_log");

                    b.Property<DateTime>("CommittedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("committed_at");

                    b.Property<string>("CommittedBy")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("committed_by");

                    b.PrimitiveCollection<string[]>("ExperienceIds")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("experience_ids");

                    b.Property<string>("FocusDataJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("focus_data");

                    b.Property<string>("FocusKey")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("focus_key");

                    b.Property<string>("MemoriesJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("memories");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("metadata");

                    b.Property<string>("ParentSnapshotId")
                        .HasColumnType("text")
                        .HasColumnName("parent_snapshot");

                    b.Property<string>("Summary")
                        .HasColumnType("text")
                        .HasColumnName("summary");

                    b.Property<string>("TasksJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("tasks");

                    b.HasKey("SnapshotId");

                    b.HasIndex("CommittedAt")
                        .IsDescending()
                        .HasDatabaseName("idx_focus_snapshots_committed");

                    b.HasIndex("FocusKey")
                        .HasDatabaseName("idx_focus_snapshots_key");

                    b.HasIndex("ParentSnapshotId")
                        .HasDatabaseName("idx_focus_snapshots_chain");

                    b.ToTable("focus_snapshots", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxActivityEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("action")
                        .HasMaxLength(64);

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("actor")
                        .HasMaxLength(256);

                    b.Property<string>("ActorUserId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("actor_user_id")
                        .HasMaxLength(128);

                    b.Property<Guid>("AggregateId")
                        .HasColumnType("uuid")
                        .HasColumnName("aggregate_id");

                    b.Property<string>("AggregateKey")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("aggregate_key")
                        .HasMaxLength(256);

                    b.Property<DateTime>("At")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("at");

                    b.Property<string>("DetailsJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("details");

                    b.Property<long>("LifecycleSequence")
                        .HasColumnType("bigint")
                        .HasColumnName("lifecycle_sequence");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "AggregateKey")
                        .HasDatabaseName("ix_inbox_activity_key");

                    b.HasIndex("TenantId", "AggregateId", "At")
                        .HasDatabaseName("ix_inbox_activity_timeline");

                    b.ToTable("inbox_activity", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxItemEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime?>("AckedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("acked_at");

                    b.Property<string>("AckedBy")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("acked_by")
                        .HasMaxLength(128);

                    b.Property<string>("AggregateKey")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("aggregate_key")
                        .HasMaxLength(256);

                    b.PrimitiveCollection<string[]>("ApproverTargets")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("approver_targets");

                    b.PrimitiveCollection<string[]>("CanonicalTags")
                        .IsRequired()
                        .HasColumnType("text[]")
                        .HasColumnName("canonical_tags");

                    b.Property<string>("Category")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("category")
                        .HasMaxLength(128);

                    b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("content_json");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("content_type")
                        .HasMaxLength(64);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("correlation_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at")
                        .HasDefaultValueSql("NOW()");

                    b.Property<string>("DeferredBy")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("deferred_by")
                        .HasMaxLength(128);

                    b.Property<DateTime?>("DeferredUntil")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deferred_until");

                    b.PrimitiveCollection<float[]>("EmbeddingVector")
                        .HasColumnType("real[]")
                        .HasColumnName("embedding_vector");

                    b.Property<int>("EscalationLevel")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("escalation_level")
                        .HasDefaultValue(0);

                    b.Property<int>("EscalationTtlSec")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("escalation_ttl_sec")
                        .HasDefaultValue(7200);

                    b.Property<Guid?>("ExperienceId")
                        .HasColumnType("uuid")
                        .HasColumnName("experience_id");

                    b.Property<DateTime?>("ExpiresAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    b.Property<DateTime?>("LastReconciledAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_reconciled_at");

                    b.Property<long>("LifecycleSequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("lifecycle_sequence")
                        .HasDefaultValue(0L);

                    b.Property<int>("OccurrenceCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("occurrence_count")
                        .HasDefaultValue(1);

                    b.Property<string>("OperationParametersJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("operation_parameters");

                    b.Property<Guid?>("ParentItemId")
                        .HasColumnType("uuid")
                        .HasColumnName("parent_item_id");

                    b.Property<string>("Priority")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("character varying(16)")
                        .HasColumnName("priority")
                        .HasMaxLength(16)
                        .HasDefaultValue("medium");

                    b.PrimitiveCollection<Guid[]>("RelatedItemIds")
                        .HasColumnType("uuid[]")
                        .HasColumnName("related_item_ids");

                    b.Property<DateTime?>("RemoteUpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("remote_updated_at");

                    b.Property<string>("RemoteVersion")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("remote_version")
                        .HasMaxLength(256);

                    b.Property<string>("ReopenReason")
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("reopen_reason")
                        .HasMaxLength(2000);

                    b.Property<string>("ReopenedBy")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("reopened_by")
                        .HasMaxLength(128);

                    b.Property<string>("Resolution")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("resolution")
                        .HasMaxLength(32);

                    b.Property<string>("ResolutionNote")
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("resolution_note")
                        .HasMaxLength(2000);

                    b.Property<string>("ResolutionNotes")
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("resolution_notes")
                        .HasMaxLength(2000);

                    b.Property<DateTime?>("ResolvedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("resolved_at");

                    b.Property<string>("ResolvedBy")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("resolved_by")
                        .HasMaxLength(128);

                    b.PrimitiveCollection<string[]>("SecurityFlags")
                        .HasColumnType("text[]")
                        .HasColumnName("security_flags");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("SourceId")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("source_id")
                        .HasMaxLength(512);

                    b.Property<string>("SourceUrl")
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("source_url")
                        .HasMaxLength(2048);

                    b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("character varying(32)")
                        .HasColumnName("status")
                        .HasMaxLength(32)
                        .HasDefaultValue("pending");

                    b.Property<string>("SuggestedAction")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("suggested_action")
                        .HasMaxLength(64);

                    b.Property<string>("SuggestedOperation")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("suggested_operation")
                        .HasMaxLength(128);

                    b.Property<string>("Summary")
                        .HasColumnType("character varying(2000)")
                        .HasColumnName("summary")
                        .HasMaxLength(2000);

                    b.PrimitiveCollection<string[]>("Tags")
                        .HasColumnType("text[]")
                        .HasColumnName("tags");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("character varying(500)")
                        .HasColumnName("title")
                        .HasMaxLength(500);

                    b.Property<string>("UnitOfWork")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("unit_of_work")
                        .HasMaxLength(256);

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at")
                        .HasDefaultValueSql("NOW()");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("user_id")
                        .HasMaxLength(128);

                    b.Property<Guid?>("WorkflowInstanceId")
                        .HasColumnType("uuid")
                        .HasColumnName("workflow_instance_id");

                    b.Property<Guid?>("WorkflowStepInstanceId")
                        .HasColumnType("uuid")
                        .HasColumnName("workflow_step_instance_id");

                    b.HasKey("Id");

                    b.HasIndex("ExpiresAt")
                        .HasFilter("status IN ('pending', 'acknowledged')")
                        .HasDatabaseName("ix_inbox_escalation");

                    b.HasIndex("ParentItemId", "CreatedAt")
                        .HasFilter("parent_item_id IS NOT NULL")
                        .HasDatabaseName("ix_inbox_children");

                    b.HasIndex("TenantId", "AggregateKey")
                        .IsUnique()
                        .HasFilter("aggregate_key IS NOT NULL AND parent_item_id IS NULL")
                        .HasDatabaseName("ix_inbox_aggregate");

                    b.HasIndex("TenantId", "UnitOfWork")
                        .HasFilter("unit_of_work IS NOT NULL")
                        .HasDatabaseName("ix_inbox_unit_of_work");

                    b.HasIndex("TenantId", "Source", "SourceId")
                        .IsUnique()
                        .HasFilter("source_id IS NOT NULL")
                        .HasDatabaseName("ix_inbox_dedup");

                    b.HasIndex("TenantId", "UserId", "Status", "Priority", "CreatedAt")
                        .HasDatabaseName("ix_inbox_active");

                    b.ToTable("inbox_items", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxLifecycleStatusEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("AdapterKey")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("adapter_key")
                        .HasMaxLength(128);

                    b.Property<string>("EntityId")
                        .HasColumnType("character varying(256)")
                        .HasColumnName("entity_id")
                        .HasMaxLength(256);

                    b.Property<string>("StatusId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("status_id")
                        .HasMaxLength(128);

                    b.HasKey("TenantId", "AdapterKey", "EntityId");

                    b.ToTable("inbox_lifecycle_status", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.InboxRuleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("ApproverTargetsJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("jsonb")
                        .HasColumnName("approver_targets")
                        .HasDefaultValue("[]");

                    b.Property<string>("Category")
                        .HasColumnType("character varying(200)")
                        .HasColumnName("category")
                        .HasMaxLength(200);

                    b.Property<string>("ContentTypesJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("content_types");

                    b.Property<string>("CorrelationTemplate")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("character varying(400)")
                        .HasColumnName("correlation_template");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)")
                        .HasColumnName("name");

                    b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    b.Property<string>("RuleType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("rule_type")
                        .HasDefaultValue("Correlation");

                    b.Property<string>("SourcesJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("sources");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id");

                    b.Property<string>("TitlePattern")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("title_pattern");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<string>("ViewFilterJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("view_filter");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Enabled");

                    b.HasIndex("TenantId", "Priority");

                    b.ToTable("inbox_rules", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.LifecycleSchemeVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id");

                    b.Property<string>("SchemeId")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("scheme_id");

                    b.Property<int>("Version")
                        .HasColumnType("integer")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("SchemeJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("scheme_json");

                    b.HasKey("TenantId", "SchemeId", "Version");

                    b.ToTable("lifecycle_scheme_versions", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SagaDefinitionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id");

                    b.Property<string>("SagaId")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("saga_id");

                    b.Property<int>("Version")
                        .HasColumnType("integer")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("description");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Json")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("json");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    b.HasKey("TenantId", "SagaId", "Version");

                    b.HasIndex("TenantId")
                        .HasDatabaseName("ix_saga_definitions_tenant");

                    b.ToTable("saga_definitions", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SilentEventEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Category")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("category")
                        .HasMaxLength(128);

                    b.Property<DateTime>("ClassifiedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("classified_at");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("event_type")
                        .HasMaxLength(128);

                    b.Property<string>("Reason")
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("reason")
                        .HasMaxLength(1024);

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("Summary")
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("summary")
                        .HasMaxLength(1024);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(64);

                    b.Property<string>("Urgency")
                        .HasColumnType("character varying(32)")
                        .HasColumnName("urgency")
                        .HasMaxLength(32);

                    b.HasKey("Id");

                    b.HasIndex("ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_classified_at");

                    b.HasIndex("TenantId", "Source", "ClassifiedAt")
                        .HasDatabaseName("ix_silent_events_tenant_source_time");

                    b.ToTable("silent_events", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.SyncCursorEntity", b =>
                {
                    b.Property<string>("Origin")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("origin")
                        .HasMaxLength(128);

                    b.Property<long>("Offset")
                        .HasColumnType("bigint")
                        .HasColumnName("offset");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Origin");

                    b.ToTable("sync_cursors", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantAliasEntity", b =>
                {
                    b.Property<string>("Alias")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("alias")
                        .HasMaxLength(128);

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.HasKey("Alias");

                    b.ToTable("tenant_aliases", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.TenantLanguageEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("lang");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId")
                        .IsUnique();

                    b.ToTable("tenant_languages", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ToolDefinitionEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(64)")
                        .HasColumnName("id")
                        .HasMaxLength(64);

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("category")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("description");

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<string>("Example")
                        .HasColumnType("text")
                        .HasColumnName("example");

                    b.Property<string>("InputSchemaJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("input_schema");

                    b.Property<DateTime?>("LastUsedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_used_at");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name")
                        .HasMaxLength(256);

                    b.Property<string>("OutputSchemaJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("output_schema");

                    b.Property<string>("PipelineJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("pipeline");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<int>("UsageCount")
                        .HasColumnType("integer")
                        .HasColumnName("usage_count");

                    b.HasKey("Id");

                    b.HasIndex("Enabled", "Name")
                        .HasDatabaseName("ix_tool_definitions_enabled_name");

                    b.HasIndex("Enabled", "Category", "UsageCount")
                        .HasDatabaseName("ix_tool_definitions_list");

                    b.ToTable("tool_definitions", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.UserLanguageEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("Lang")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("lang");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<string>("UserId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("user_id");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "UserId")
                        .IsUnique();

                    b.ToTable("user_languages", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.ValidationRuleVersionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tenant_id");

                    b.Property<string>("RuleCode")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("rule_code");

                    b.Property<int>("Version")
                        .HasColumnType("integer")
                        .HasColumnName("version");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("PluginKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("plugin_key");

                    b.Property<bool>("Retired")
                        .HasColumnType("boolean")
                        .HasColumnName("retired");

                    b.Property<string>("RuleJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("rule_json");

                    b.HasKey("TenantId", "RuleCode", "Version");

                    b.ToTable("validation_rule_versions");
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionBumpLogEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<DateTime>("ClaimedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("claimed_at");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<string>("CorrelationId")
                        .HasColumnType("character varying(512)")
                        .HasColumnName("correlation_id")
                        .HasMaxLength(512);

                    b.Property<string>("LedgerId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("ledger_id")
                        .HasMaxLength(128);

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("line")
                        .HasMaxLength(64);

                    b.Property<string>("RuleId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("rule_id")
                        .HasMaxLength(128);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<Guid>("TriggerItemId")
                        .HasColumnType("uuid")
                        .HasColumnName("trigger_item_id");

                    b.HasKey("Id");

                    b.HasIndex("LedgerId", "CorrelationId", "ContentType")
                        .IsUnique()
                        .HasFilter("correlation_id IS NOT NULL")
                        .HasDatabaseName("ix_version_bump_log_semantic");

                    b.HasIndex("LedgerId", "Line", "TriggerItemId", "RuleId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_bump_log_trigger");

                    b.ToTable("version_bump_log", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionPolicyEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<string>("PolicyJson")
                        .IsRequired()
                        .HasColumnType("jsonb")
                        .HasColumnName("policy_json");

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.Property<string>("WorkUnitId")
                        .HasColumnType("character varying(384)")
                        .HasColumnName("work_unit_id")
                        .HasMaxLength(384);

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "WorkUnitId")
                        .IsUnique()
                        .HasDatabaseName("ix_version_policies_tenant_work_unit");

                    b.ToTable("version_policies", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.Entities.VersionRuleEntity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("BumpLevel")
                        .IsRequired()
                        .HasColumnType("character varying(16)")
                        .HasColumnName("bump_level")
                        .HasMaxLength(16);

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("content_type")
                        .HasMaxLength(128);

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    b.Property<bool>("LineSpawn")
                        .HasColumnType("boolean")
                        .HasColumnName("line_spawn");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("character varying(64)")
                        .HasColumnName("source")
                        .HasMaxLength(64);

                    b.Property<string>("StageTransition")
                        .HasColumnType("character varying(16)")
                        .HasColumnName("stage_transition")
                        .HasMaxLength(16);

                    b.Property<string>("TenantId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id")
                        .HasMaxLength(128);

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Source", "ContentType")
                        .IsUnique()
                        .HasDatabaseName("ix_version_rules_tenant_source_type");

                    b.ToTable("version_rules", (string)null);
                });

            modelBuilder.Entity("ValraVan.Storage.EfCore.EventEnvelopeEntity", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("character varying(50)")
                        .HasMaxLength(50);

                    b.Property<string>("AggregateId")
                        .IsRequired()
                        .HasColumnType("character varying(128)")
                        .HasMaxLength(128);

                    b.Property<string>("AggregateType")
                        .IsRequired()
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<long>("AggregateVersion")
                        .HasColumnType("bigint");

                    b.Property<string>("EventData")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("character varying(200)")
                        .HasMaxLength(200);

                    b.Property<string>("MetadataJson")
                        .HasColumnType("text");

                    b.Property<int>("SchemaVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(1);

                    b.Property<long>("Sequence")
                        .HasColumnType("bigint");

                    b.Property<DateTime>("StoredAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("TenantId")
                        .HasColumnType("character varying(128)")
                        .HasColumnName("TenantId")
                        .HasMaxLength(128);

                    b.HasKey("Id");

                    b.HasIndex("AggregateId");

                    b.HasIndex("EventType");

                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("StoredAt");

                    b.HasIndex("TenantId");

                    b.HasIndex("AggregateId", "AggregateVersion")
                        .IsUnique();

                    b.ToTable("Events", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
