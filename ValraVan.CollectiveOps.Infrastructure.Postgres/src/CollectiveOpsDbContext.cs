/*
 * Maps two read-model projection entities onto the Postgres tables collective_op and
 * collective_op_member, giving each column a name, a length limit, a nullability rule and, for
 * timestamps, a column type. An op row is keyed by tenant and op id, while its member rows point
 * back to it through the op id alone. The relationship is declared from the op side, so deleting
 * an op row cascades to its members.
 */
using ValraVan.CollectiveOps.Infrastructure.Postgres.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres;

/// <summary>
/// EF Core <see cref="DbContext"/> owning the collective-op projection tables
/// (<c>collective_op</c>, <c>collective_op_member</c>) in the Postgres database.
/// Table and column names are project-specific and configured via
/// explicit Fluent API mapping below.
/// </summary>
/// <remarks>
/// The caller wiring this into DI selects the provider; this package only supplies the model,
/// plus a design-time factory in <see cref="CollectiveOpsDbContextDesignTimeFactory"/>.
/// </remarks>
public sealed class CollectiveOpsDbContext : DbContext
{
    /// <summary>Creates the context with the given options.</summary>
    public CollectiveOpsDbContext(DbContextOptions<CollectiveOpsDbContext> options)
        : base(options)
    {
    }

    /// <summary>Collective-op read-model projection keyed by <c>(TenantId, OpId)</c>.</summary>
    public DbSet<CollectiveOpProjectionEntity> CollectiveOps => Set<CollectiveOpProjectionEntity>();

    /// <summary>Collective-op member read-model projection keyed by <c>(OpId, MemberId)</c>.</summary>
    public DbSet<CollectiveOpMemberProjectionEntity> CollectiveOpMembers => Set<CollectiveOpMemberProjectionEntity>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<CollectiveOpProjectionEntity>(static entity =>
        {
            entity.ToTable("collective_op");

            // The composite key lets each tenant hold its own op rows, but the alternate key below
            // still forces an OpId to be unique across all tenants.
            entity.HasKey(e => new { e.TenantId, e.OpId });

            // Length limits become varchar sizes in migrations, so a longer value fails on save
            // rather than being truncated.
            entity.Property(e => e.TenantId).HasColumnName("tenant_id").HasMaxLength(128).IsRequired();
            entity.Property(e => e.OpId).HasColumnName("op_id").HasMaxLength(256).IsRequired();
            entity.Property(e => e.ActionRef).HasColumnName("action_ref").HasMaxLength(512).IsRequired();
            entity.Property(e => e.Status).HasColumnName("status").IsRequired();
            entity.Property(e => e.Total).HasColumnName("total").IsRequired();
            entity.Property(e => e.Achieved).HasColumnName("achieved").IsRequired();
            entity.Property(e => e.Diverged).HasColumnName("diverged").IsRequired();
            entity.Property(e => e.Failed).HasColumnName("failed").IsRequired();
            entity.Property(e => e.AchievedFraction).HasColumnName("achieved_fraction").IsRequired();
            // Columns without IsRequired stay nullable; a null GoalReachedAt, Deadline,
            // SlaBreachedAt or StalledAt simply means no value was recorded.
            entity.Property(e => e.GoalReachedAt).HasColumnName("goal_reached_at").HasColumnType("timestamp with time zone");
            entity.Property(e => e.Mode).HasColumnName("mode").IsRequired();
            entity.Property(e => e.Deadline).HasColumnName("deadline").HasColumnType("timestamp with time zone");
            entity.Property(e => e.HasPredicate).HasColumnName("has_predicate").IsRequired();
            entity.Property(e => e.SlaBreachedAt).HasColumnName("sla_breached_at").HasColumnType("timestamp with time zone");
            entity.Property(e => e.StalledAt).HasColumnName("stalled_at").HasColumnType("timestamp with time zone");

            entity.HasIndex(e => e.TenantId).HasDatabaseName("ix_collective_op_tenant_id");
            // The member foreign key targets OpId alone, so OpId must be unique by itself; this
            // alternate key enforces that under a fixed constraint name.
            entity.HasAlternateKey(e => e.OpId).HasName("AK_collective_op_op_id");

            // Members link by OpId only, not by tenant, so a member row joins to the single op row
            // holding that OpId.
            entity.HasMany(e => e.Members)
                .WithOne(m => m.Op)
                .HasForeignKey(m => m.OpId)
                .HasPrincipalKey(e => e.OpId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CollectiveOpMemberProjectionEntity>(static entity =>
        {
            entity.ToTable("collective_op_member");

            // A MemberId may repeat across different ops, but a second row with the same OpId and
            // MemberId is rejected.
            entity.HasKey(e => new { e.OpId, e.MemberId });

            // The 256 limit matches collective_op.op_id, so the foreign key and principal key
            // columns have the same type.
            entity.Property(e => e.OpId).HasColumnName("op_id").HasMaxLength(256).IsRequired();
            entity.Property(e => e.MemberId).HasColumnName("member_id").HasMaxLength(256).IsRequired();
            entity.Property(e => e.EntityRef).HasColumnName("entity_ref").HasMaxLength(1024).IsRequired();
            // ActionOutcome has no IsRequired, so a member row may leave it null.
            entity.Property(e => e.ActionOutcome).HasColumnName("action_outcome");
            entity.Property(e => e.PredicateState).HasColumnName("predicate_state").IsRequired();
            entity.Property(e => e.Achieved).HasColumnName("achieved").IsRequired();
            entity.Property(e => e.Diverged).HasColumnName("diverged").IsRequired();
            entity.Property(e => e.LastError).HasColumnName("last_error").HasMaxLength(512);
            entity.Property(e => e.Attempt).HasColumnName("attempt").IsRequired();
            entity.Property(e => e.AchievedAt).HasColumnName("achieved_at").HasColumnType("timestamp with time zone");
            entity.Property(e => e.RegressedAt).HasColumnName("regressed_at").HasColumnType("timestamp with time zone");

            entity.HasIndex(e => e.OpId).HasDatabaseName("ix_collective_op_member_op_id");
        });
    }
}
