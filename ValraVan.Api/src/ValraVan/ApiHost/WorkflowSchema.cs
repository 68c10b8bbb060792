using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using ValraVan.Workflow.Infrastructure.Postgres;

namespace ValraVan.ApiHost;

/// <summary>
/// Brings the workflow tables to the current model at start. On PostgreSQL the workflow store's
/// migrations (093, from <c>InitialWorkflowSchema</c> on) are applied. They are written for
/// PostgreSQL, so on SQLite the schema comes from the model: each table the model has and the
/// file lacks is created, with its indexes; existing tables are left as they are.
/// </summary>
public sealed class WorkflowSchema(IDbContextFactory<WorkflowDbContext> contexts, ILogger<WorkflowSchema> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!db.Database.IsSqlite())
        {
            await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        var existing = await db.Database
            .SqlQuery<string>($"SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var present = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        var operations = db.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, db.GetService<IDesignTimeModel>().Model.GetRelationalModel());
        var missing = operations.OfType<CreateTableOperation>().Where(t => !present.Contains(t.Name)).Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (missing.Count == 0) return;

        var wanted = operations.Where(o => o switch
        {
            CreateTableOperation t => missing.Contains(t.Name),
            CreateIndexOperation i => missing.Contains(i.Table),
            _ => false,
        }).ToList();
        foreach (var command in db.GetService<IMigrationsSqlGenerator>().Generate(wanted, db.Model))
        {
            await db.Database.ExecuteSqlRawAsync(command.CommandText, cancellationToken).ConfigureAwait(false);
        }

        logger.LogInformation("Workflow tables created in the SQLite database: {Tables}", string.Join(", ", missing));
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
