using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Drops the leftover legacy engine tables <c>workflow_instances</c> / <c>workflow_templates</c> /
    /// <c>workflow_approver_rules</c>.
    /// </summary>
    /// <remarks>
    /// They are superseded by the engine tables and are not restored on rollback.
    /// </remarks>
    [DbContext(typeof(WorkflowDbContext))]
    [Migration("20260812110000_DropLegacyWorkflowEngineTables")]
    public class DropLegacyWorkflowEngineTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS makes each drop a no-op on databases that never had the legacy table, so
            // the migration runs on a fresh schema.
            migrationBuilder.Sql("DROP TABLE IF EXISTS workflow_templates;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS workflow_approver_rules;");
            // Dropped last, after the other two legacy tables; without CASCADE, a drop fails if
            // another object still depends on the table.
            migrationBuilder.Sql("DROP TABLE IF EXISTS workflow_instances;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Not restored — the tables are obsolete.
        }
    }
}
