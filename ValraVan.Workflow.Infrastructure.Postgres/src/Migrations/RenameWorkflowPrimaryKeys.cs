using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations
{
    /// <summary>
    /// Renames the runtime-table primary keys from the legacy <c>PK_case_*</c> names to <c>PK_workflow_*</c>, retiring
    /// the last <c>_case_</c> identifier from the workflow PostgreSQL schema.
    /// </summary>
    /// <remarks>
    /// Rename, never DROP-and-recreate — the table was already renamed to <c>workflow_*</c>, so the constraint name
    /// just needed to follow.
    /// Migration-dev-DB only — the standing at-upgrade <c>valravan-migrate</c> step is the production path.
    /// </remarks>
    [DbContext(typeof(WorkflowDbContext))]
    [Migration("20260812170000_RenameWorkflowPrimaryKeys")]
    public class RenameWorkflowPrimaryKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only primary keys are renamed here; the indexes already moved in
            // RenameCaseTablesToWorkflow.
            Rename(migrationBuilder, "workflow_instance", "PK_case_instance", "PK_workflow_instance");
            Rename(migrationBuilder, "workflow_token", "PK_case_token", "PK_workflow_token");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down uses the same guard, so rolling back a database whose keys never took the new
            // names changes nothing.
            Rename(migrationBuilder, "workflow_instance", "PK_workflow_instance", "PK_case_instance");
            Rename(migrationBuilder, "workflow_token", "PK_workflow_token", "PK_case_token");
        }

        /// <summary>
        /// The names are pasted into SQL text as literals and quoted identifiers, so they must be
        /// fixed strings with no quotes in them. The quotes keep the upper-case PK prefix;
        /// unquoted, PostgreSQL would fold it to lower case. Matching on both constraint name and
        /// table keeps the check from hitting a same-named constraint on another table.
        /// </summary>
        private static void Rename(MigrationBuilder migrationBuilder, string table, string from, string to)
        {
            // Guarded — the rename only runs when the constraint still exists under the old name.
            migrationBuilder.Sql(
$@"DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM pg_constraint c
        JOIN pg_class t ON t.oid = c.conrelid
        WHERE c.conname = '{from}' AND t.relname = '{table}'
    ) THEN
        ALTER TABLE {table} RENAME CONSTRAINT ""{from}"" TO ""{to}"";
    END IF;
END $$;");
        }
    }
}
