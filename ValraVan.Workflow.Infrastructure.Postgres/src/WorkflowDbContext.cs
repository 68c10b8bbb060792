/*
 * Maps six entity types onto PostgreSQL tables. Each entity gets an explicit table name, key,
 * string lengths and named indexes, then a final pass names every column that has no explicit name
 * after its property in snake_case. The saga entity comes from Dispatch.IO.Saga.EfCore, and its
 * two timestamps pass through a DateTimeOffset-to-bigint converter. Three row types map WorkflowId
 * to case_id explicitly, and that explicit name is what the final pass leaves alone.
 */
using System.Text;
using Dispatch.IO.Saga.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>
/// EF Core context of the workflow engine's tables: the case read model (<c>workflow_instance</c>,
/// <c>workflow_token</c>), definition versions, suspensions, automation rules and the saga state
/// (<c>saga_instance</c>). Columns are snake_case; the case id column keeps its name <c>case_id</c>.
/// </summary>
public sealed class WorkflowDbContext : DbContext
{
    /// <summary>Saga timestamps are stored as Unix milliseconds in bigint columns.</summary>
    private static readonly ValueConverter<DateTimeOffset, long> UnixMilliseconds = new(
        v => v.ToUnixTimeMilliseconds(), v => DateTimeOffset.FromUnixTimeMilliseconds(v));

    /// <summary>Creates the context with the given options.</summary>
    public WorkflowDbContext(DbContextOptions<WorkflowDbContext> options)
        : base(options)
    {
    }

    /// <summary>The case overview rows.</summary>
    public DbSet<WorkflowInstanceRow> CaseInstances => Set<WorkflowInstanceRow>();

    /// <summary>The live token rows of each case.</summary>
    public DbSet<WorkflowTokenRow> CaseTokens => Set<WorkflowTokenRow>();

    /// <summary>The appended definition versions.</summary>
    public DbSet<WorkflowDefinitionRow> ProcessDefinitions => Set<WorkflowDefinitionRow>();

    /// <summary>The suspended fibers, keyed by request id.</summary>
    public DbSet<SuspensionRow> Suspensions => Set<SuspensionRow>();

    /// <summary>The tenant automation rules.</summary>
    public DbSet<AutomationRuleRow> AutomationRules => Set<AutomationRuleRow>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // The string lengths and the index name repeat the saga_instance schema that
        // InitialWorkflowSchema creates.
        modelBuilder.Entity<SagaInstanceEntity>(e =>
        {
            e.ToTable("saga_instance");
            e.HasKey(x => new { x.SagaType, x.CorrelationId });
            e.Property(x => x.SagaType).HasMaxLength(512);
            e.Property(x => x.CorrelationId).HasMaxLength(256);
            // The offset is dropped and values read back at offset zero: a time at +02:00 returns
            // as the same instant at +00:00. Sub-millisecond ticks are lost, so 1500.7 ms after
            // the epoch returns as 1500 ms.
            e.Property(x => x.CreatedAt).HasConversion(UnixMilliseconds);
            e.Property(x => x.UpdatedAt).HasConversion(UnixMilliseconds);
            e.HasIndex(x => new { x.IsComplete, x.UpdatedAt }).HasDatabaseName("ix_saga_instance_stale");
        });

        modelBuilder.Entity<AutomationRuleRow>(e =>
        {
            e.ToTable("automation_rule");
            e.HasKey(x => new { x.TenantId, x.Id });
            e.Property(x => x.TenantId).HasMaxLength(200);
            e.Property(x => x.Id).HasMaxLength(200);
            e.Property(x => x.TriggerKind).HasMaxLength(64);
            // PostgreSQL reparses jsonb, so the whitespace and key order of the written text are
            // not kept, and a duplicated key keeps only its last value.
            e.Property(x => x.RuleJson).HasColumnType("jsonb");
            e.HasIndex(x => new { x.TriggerKind, x.Enabled }).HasDatabaseName("ix_automation_rule_kind_enabled");
        });

        modelBuilder.Entity<WorkflowInstanceRow>(e =>
        {
            e.ToTable("workflow_instance");
            e.HasKey(x => x.WorkflowId);
            // The explicit name overrides the final pass, which would otherwise call this column
            // workflow_id.
            e.Property(x => x.WorkflowId).HasColumnName("case_id").HasMaxLength(400);
            e.Property(x => x.TenantId).HasMaxLength(200);
            e.Property(x => x.DefinitionKey).HasMaxLength(200);
            e.Property(x => x.ParticipantsJson).HasColumnType("jsonb");
            e.HasIndex(x => new { x.TenantId, x.LastEventAt }).HasDatabaseName("ix_workflow_instance_tenant_last_event");
            e.HasIndex(x => new { x.TenantId, x.Status }).HasDatabaseName("ix_workflow_instance_tenant_status");
        });

        modelBuilder.Entity<WorkflowTokenRow>(e =>
        {
            e.ToTable("workflow_token");
            e.HasKey(x => new { x.WorkflowId, x.TokenId });
            // Same explicit case_id name as on workflow_instance, so tokens and cases share the
            // column name.
            e.Property(x => x.WorkflowId).HasColumnName("case_id").HasMaxLength(400);
            e.Property(x => x.Node).HasMaxLength(200);
            e.Property(x => x.Scope).HasMaxLength(400);
            e.Property(x => x.SuspendedRequestId).HasMaxLength(200);
            e.HasIndex(x => x.WorkflowId).HasDatabaseName("ix_workflow_token_case");
            e.HasIndex(x => x.Node).HasDatabaseName("ix_workflow_token_node");
        });

        modelBuilder.Entity<WorkflowDefinitionRow>(e =>
        {
            e.ToTable("process_definition");
            e.HasKey(x => new { x.TenantId, x.Key, x.Version });
            e.Property(x => x.TenantId).HasMaxLength(200);
            e.Property(x => x.Key).HasMaxLength(200);
            e.Property(x => x.DefinitionJson).HasColumnType("jsonb");
            e.HasIndex(x => new { x.TenantId, x.Key }).HasDatabaseName("ix_process_definition_tenant_key");
        });

        modelBuilder.Entity<SuspensionRow>(e =>
        {
            e.ToTable("process_suspension");
            e.HasKey(x => x.RequestId);
            e.Property(x => x.RequestId).HasMaxLength(200);
            e.Property(x => x.WorkflowId).HasColumnName("case_id").HasMaxLength(400);
            e.Property(x => x.ChildCaseId).HasMaxLength(400);
            e.Property(x => x.EnvelopeJson).HasColumnType("jsonb");
            e.Property(x => x.SagaCorrelationId).HasMaxLength(256);
            e.Property(x => x.TransitionId).HasMaxLength(200);
            // The filter is raw SQL naming expires_at, the column the final pass derives from
            // ExpiresAt. If the property or SnakeCase changes without this text, the filter names
            // a column that does not exist. Rows without an expiry are left out of the index.
            e.HasIndex(x => x.ExpiresAt).HasFilter("expires_at IS NOT NULL")
                .HasDatabaseName("ix_process_suspension_expires_at");
        });

        // Every column not named above is the snake_case of its property.
        foreach (IMutableProperty p in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
        {
            // HasColumnName leaves a ColumnName annotation, so the case_id columns are skipped.
            // Every other property is renamed, for example SuspendedRequestId to
            // suspended_request_id.
            if (p.FindAnnotation(RelationalAnnotationNames.ColumnName) is null)
            {
                p.SetColumnName(SnakeCase(p.Name));
            }
        }
    }

    /// <summary>
    /// Puts an underscore before each uppercase letter except the first and lowercases every
    /// letter: TriggerKind gives trigger_kind. Runs of capitals split letter by letter, so ABCId
    /// gives a_b_c_id. Digits pass through unchanged, so Level2Id gives level2_id, and an empty
    /// name gives an empty string.
    /// </summary>
    private static string SnakeCase(string name)
    {
        // The extra 8 only presizes the builder for a few underscores; it grows if more are
        // needed.
        var sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            // The i > 0 test keeps the leading capital from producing a leading underscore, so
            // TenantId gives tenant_id, not _tenant_id.
            if (char.IsUpper(name[i]) && i > 0)
            {
                sb.Append('_');
            }

            sb.Append(char.ToLowerInvariant(name[i]));
        }

        return sb.ToString();
    }
}
