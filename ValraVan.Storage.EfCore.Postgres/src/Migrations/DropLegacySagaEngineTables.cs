using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ValraVan.Storage.EfCore.Postgres.Migrations;

/// <summary>
/// Removes the <c>saga_instances</c> and <c>saga_events</c> tables created by the
/// original Postgres-only saga-engine implementation so existing deployments can
/// upgrade to the current saga module without manual DDL. Both drops are guarded
/// with <c>IF EXISTS</c>, so databases that never had these tables are unaffected.
/// </summary>
[DbContext(typeof(ValraVanDbContext))]
[Migration("20260812120000_DropLegacySagaEngineTables")]
public class DropLegacySagaEngineTables : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // saga_events goes first so that any foreign key it may hold on saga_instances cannot
        // block dropping saga_instances. Without CASCADE, the reverse order would fail in that
        // case.
        migrationBuilder.Sql("DROP TABLE IF EXISTS saga_events;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS saga_instances;");
    }

    /// <summary>
    /// Rolling back past this migration succeeds but leaves both tables absent. Any earlier code
    /// that reads them will fail.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Irreversible: the legacy saga tables are not recreated.
    }
}
