/*
 * Adds a nullable saga_correlation_id column to process_suspension in Up and drops it in Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ValraVan.Workflow.Infrastructure.Postgres.Migrations;

/// <inheritdoc />
public partial class AddSuspensionSagaCorrelation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing suspension rows need no backfill; the 256 limit matches
        // correlation_id in saga_instance.
        migrationBuilder.AddColumn<string>(
            name: "saga_correlation_id",
            table: "process_suspension",
            type: "character varying(256)",
            maxLength: 256,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any correlation ids stored since Up ran.
        migrationBuilder.DropColumn(
            name: "saga_correlation_id",
            table: "process_suspension");
    }
}
