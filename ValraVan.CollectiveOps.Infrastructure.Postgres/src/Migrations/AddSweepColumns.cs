/*
 * Up adds five columns to collective_op and Down drops the same five, so applying and then
 * reverting this migration leaves the table shape as before, though any values held in those
 * columns are lost. BuildTargetModel records the whole EF model as it stands once Up has run, and
 * EF compares it with the context's model to tell whether more changes are pending. That target
 * model matches the snapshot in CollectiveOpsDbContextModelSnapshot column for column. The two
 * attributes bind the class to CollectiveOpsDbContext and give it the id that EF records in its
 * history table and orders migrations by.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres.Migrations;

/// <summary>
/// Adds the SLA/stall columns (<c>deadline</c>, <c>sla_breached_at</c>,
/// <c>stalled_at</c>, <c>mode</c>, <c>has_predicate</c>) to
/// <c>collective_op</c>, so the DB sweep can detect SLA / stall
/// expiries. The timestamps are nullable; <c>mode</c> and
/// <c>has_predicate</c> default to <c>0</c> / <c>false</c>.
/// </summary>
[DbContext(typeof(CollectiveOpsDbContext))]
[Migration("20260621164508_AddSweepColumns")]
public class AddSweepColumns : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so rows that already exist read null here and need no
        // backfill.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "deadline",
            table: "collective_op",
            type: "timestamp with time zone",
            nullable: true);

        // A non-nullable column added to a table that may already hold rows needs a default;
        // PostgreSQL fills each existing row with false, and without defaultValue the ALTER would
        // fail on a non-empty table.
        migrationBuilder.AddColumn<bool>(
            name: "has_predicate",
            table: "collective_op",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Same pattern as has_predicate: each existing row receives 0, and the code here does not
        // give 0 any meaning.
        migrationBuilder.AddColumn<int>(
            name: "mode",
            table: "collective_op",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Nullable like deadline, so existing rows start with null.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "sla_breached_at",
            table: "collective_op",
            type: "timestamp with time zone",
            nullable: true);

        // Nullable with no default, so existing rows start with null.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "stalled_at",
            table: "collective_op",
            type: "timestamp with time zone",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No index, key or constraint in the target model uses any of these five columns, so they
        // can be dropped in any order; whatever was written to them since Up ran is discarded.
        migrationBuilder.DropColumn(name: "deadline", table: "collective_op");
        migrationBuilder.DropColumn(name: "has_predicate", table: "collective_op");
        migrationBuilder.DropColumn(name: "mode", table: "collective_op");
        migrationBuilder.DropColumn(name: "sla_breached_at", table: "collective_op");
        migrationBuilder.DropColumn(name: "stalled_at", table: "collective_op");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // 63 is PostgreSQL's limit on identifier length, so EF shortens any key, index or
        // constraint name that would run past it.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.9")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        // Member rows: one per member of an op, stored in collective_op_member.
        modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpMemberProjectionEntity", b =>
            {
                // OpId and MemberId have no IsRequired call, yet the database still makes them
                // non-null because they form the primary key below.
                b.Property<string>("OpId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .HasColumnName("op_id");

                b.Property<string>("MemberId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .HasColumnName("member_id");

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

                // The only required string on a member row; a value over 1024 characters is
                // rejected by PostgreSQL on save rather than cut.
                b.Property<string>("EntityRef")
                    .IsRequired()
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)")
                    .HasColumnName("entity_ref");

                // Optional and capped at 512 characters; a longer message makes the insert or
                // update fail instead of being shortened.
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

                // Composite key: the same member id may appear under many ops but only once per
                // op, e.g. ("op-7","m-1") and ("op-8","m-1") can both exist.
                b.HasKey("OpId", "MemberId");

                // Separate index on op_id, the column the foreign key below goes through.
                b.HasIndex("OpId")
                    .HasDatabaseName("ix_collective_op_member_op_id");

                b.ToTable("collective_op_member", (string)null);
            });

        // Op rows in collective_op, including the five columns this migration adds.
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

                b.Property<double>("AchievedFraction")
                    .HasColumnType("double precision")
                    .HasColumnName("achieved_fraction");

                b.Property<string>("ActionRef")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .HasColumnName("action_ref");

                // The three timestamps added here are DateTimeOffset?, while GoalReachedAt is
                // DateTime?; all four map to timestamp with time zone.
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

                // HasPredicate and Mode are non-nullable in the model, which is why Up gives their
                // columns defaults.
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

                // Primary key is the pair (TenantId, OpId), e.g. ("t1","op-7").
                b.HasKey("TenantId", "OpId");

                // The alternate key makes OpId unique by itself across all tenants, so one tenant
                // cannot reuse another's op id; the member foreign key points at this key.
                b.HasAlternateKey("OpId")
                    .HasName("AK_collective_op_op_id");

                // Index for filtering ops by tenant.
                b.HasIndex("TenantId")
                    .HasDatabaseName("ix_collective_op_tenant_id");

                b.ToTable("collective_op", (string)null);
            });

        modelBuilder.Entity("ValraVan.CollectiveOps.Infrastructure.Postgres.Entities.CollectiveOpMemberProjectionEntity", b =>
            {
                // Members link to collective_op through OpId alone (HasPrincipalKey), not through
                // the composite primary key, so collective_op_member carries no tenant column;
                // deleting an op row deletes its member rows by cascade.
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
                // Members is the inverse of the Op navigation and gives each op its collection of
                // member rows.
                b.Navigation("Members");
            });
#pragma warning restore 612, 618
    }
}
