/*
 * Describes the EF model for CollectiveOpsDbContext as it stands now: collective_op and
 * collective_op_member, joined through op_id. EF tooling compares this snapshot with the context's
 * current configuration to work out what a new migration has to change, and rewrites it whenever a
 * migration is added. It therefore has to match the newest migration's target model, and here it
 * agrees with the model in AddSweepColumns column for column. Nothing in it runs against the
 * database; MigrateAsync applies the migrations themselves.
 */
using System;
using ValraVan.CollectiveOps.Infrastructure.Postgres;
using ValraVan.CollectiveOps.Infrastructure.Postgres.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Ties the snapshot to this context type; another context in the same assembly would need a
    /// snapshot of its own.
    /// </summary>
    [DbContext(typeof(CollectiveOpsDbContext))]
    internal class CollectiveOpsDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are named by string rather than by CLR type, so the snapshot describes the
        /// model without referring to the entity classes.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 matches PostgreSQL's identifier length limit; EF shortens longer key, index and
            // constraint names to fit.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the strategy for any integer key; both keys in this
            // model are strings.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // One row per member of an op, keyed by op and member id.
            modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpMemberProjectionEntity", b =>
                {
                    b.Property<string>("OpId")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("op_id");

                    b.Property<string>("MemberId")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("member_id");

                    // On member rows Achieved and Diverged are booleans, while collective_op has
                    // integer columns with the same names.
                    b.Property<bool>("Achieved")
                        .HasColumnType("boolean")
                        .HasColumnName("achieved");

                    b.Property<DateTime?>("AchievedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("achieved_at");

                    b.Property<int?>("ActionOutcome")
                        .HasColumnType("integer")
                        .HasColumnName("action_outcome");

                    b.Property<int>("Attempt")
                        .HasColumnType("integer")
                        .HasColumnName("attempt");

                    b.Property<bool>("Diverged")
                        .HasColumnType("boolean")
                        .HasColumnName("diverged");

                    // Required, and PostgreSQL rejects values longer than 1024 characters instead
                    // of truncating them.
                    b.Property<string>("EntityRef")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("entity_ref");

                    b.Property<string>("LastError")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("last_error");

                    b.Property<int>("PredicateState")
                        .HasColumnType("integer")
                        .HasColumnName("predicate_state");

                    b.Property<DateTime?>("RegressedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("regressed_at");

                    // The pair (OpId, MemberId) is unique, so a member id appears at most once per
                    // op.
                    b.HasKey("OpId", "MemberId");

                    // Index backing lookups of all members of one op.
                    b.HasIndex("OpId")
                        .HasDatabaseName("ix_collective_op_member_op_id");

                    b.ToTable("collective_op_member", (string)null);
                });

            // One row per op, scoped to a tenant.
            modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpProjectionEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("tenant_id");

                    b.Property<string>("OpId")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("op_id");

                    b.Property<int>("Achieved")
                        .HasColumnType("integer")
                        .HasColumnName("achieved");

                    // A stored value; the database does not derive it from Achieved and Total.
                    b.Property<double>("AchievedFraction")
                        .HasColumnType("double precision")
                        .HasColumnName("achieved_fraction");

                    b.Property<string>("ActionRef")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("action_ref");

                    // Deadline, SlaBreachedAt and StalledAt are the nullable columns added by
                    // AddSweepColumns.
                    b.Property<DateTimeOffset?>("Deadline")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deadline");

                    b.Property<int>("Diverged")
                        .HasColumnType("integer")
                        .HasColumnName("diverged");

                    b.Property<int>("Failed")
                        .HasColumnType("integer")
                        .HasColumnName("failed");

                    b.Property<DateTime?>("GoalReachedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("goal_reached_at");

                    b.Property<bool>("HasPredicate")
                        .HasColumnType("boolean")
                        .HasColumnName("has_predicate");

                    b.Property<int>("Mode")
                        .HasColumnType("integer")
                        .HasColumnName("mode");

                    b.Property<DateTimeOffset?>("SlaBreachedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("sla_breached_at");

                    b.Property<DateTimeOffset?>("StalledAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("stalled_at");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<int>("Total")
                        .HasColumnType("integer")
                        .HasColumnName("total");

                    // Primary key (TenantId, OpId), e.g. ("t1","op-7").
                    b.HasKey("TenantId", "OpId");

                    // Unique constraint AK_collective_op_op_id makes OpId unique on its own across
                    // tenants; the member relationship below depends on it.
                    b.HasAlternateKey("OpId")
                        .HasName("AK_collective_op_op_id");

                    b.HasIndex("TenantId")
                        .HasDatabaseName("ix_collective_op_tenant_id");

                    b.ToTable("collective_op", (string)null);
                });

            modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpMemberProjectionEntity", b =>
                {
                    // The foreign key uses OpId as its principal key instead of the composite
                    // primary key, and is required, so every member row needs an existing op;
                    // removing the op removes its members by cascade.
                    b.HasOne("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpProjectionEntity", "Op")
                        .WithMany("Members")
                        .HasForeignKey("OpId")
                        .HasPrincipalKey("OpId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Op");
                });

            modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpProjectionEntity", b =>
                {
                    // Inverse side of Op: each op exposes its member rows through Members.
                    b.Navigation("Members");
                });
#pragma warning restore 612, 618
        }
    }
}
