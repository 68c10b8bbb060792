using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Renames the engine runtime tables from <c>case_instance</c> / <c>case_token</c> to
    /// <c>workflow_instance</c> / <c>workflow_token</c>, retiring the Case/Workflow ambiguity inside the engine
    /// (the aggregate and its members are both "workflow").
    /// </summary>
    /// <remarks>
    /// Rename, never DROP-and-recreate, so no data is lost. The columns are already consistent
    /// (<c>case_id</c> / <c>token_id</c>) so only the table names move; the indexes on the two tables are renamed
    /// to their <c>ix_workflow_*</c> names.
    /// Migration-dev-DB only — the standing at-upgrade <c>valravan-migrate</c> step is the production path.
    /// </remarks>
    [DbContext(typeof(WorkflowDbContext))]
    [Migration("20260812090000_RenameCaseTablesToWorkflow")]
    public class RenameCaseTablesToWorkflow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rename the case_*-named indexes first (still on the old tables), then the tables — ALTER INDEX
            // works whether or not the owning table has moved yet.
            migrationBuilder.RenameIndex(name: "ix_case_instance_tenant_last_event", table: "case_instance", newName: "ix_workflow_instance_tenant_last_event");
            // Every index here is renamed with its table, keeping the ix_ names in step with the
            // table names.
            migrationBuilder.RenameIndex(name: "ix_case_instance_tenant_status", table: "case_instance", newName: "ix_workflow_instance_tenant_status");
            migrationBuilder.RenameIndex(name: "ix_case_token_node", table: "case_token", newName: "ix_workflow_token_node");
            migrationBuilder.RenameIndex(name: "ix_case_token_case", table: "case_token", newName: "ix_workflow_token_case");

            // Columns are untouched; case_id keeps its name in both tables.
            migrationBuilder.RenameTable(name: "case_instance", newName: "workflow_instance");
            migrationBuilder.RenameTable(name: "case_token", newName: "workflow_token");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables go back first, so the index renames below name the restored case_* tables.
            migrationBuilder.RenameTable(name: "workflow_token", newName: "case_token");
            migrationBuilder.RenameTable(name: "workflow_instance", newName: "case_instance");

            // Mirrors Up in reverse; an index left on its workflow name would make Up's index
            // rename fail when run again.
            migrationBuilder.RenameIndex(name: "ix_workflow_token_case", table: "case_token", newName: "ix_case_token_case");
            migrationBuilder.RenameIndex(name: "ix_workflow_token_node", table: "case_token", newName: "ix_case_token_node");
            migrationBuilder.RenameIndex(name: "ix_workflow_instance_tenant_status", table: "case_instance", newName: "ix_case_instance_tenant_status");
            migrationBuilder.RenameIndex(name: "ix_workflow_instance_tenant_last_event", table: "case_instance", newName: "ix_case_instance_tenant_last_event");
        }
    }
}
