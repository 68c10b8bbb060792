/*
 * Adds a required integer Sequence column to the Events table. It backfills existing rows with
 * consecutive numbers and then enforces uniqueness with an index. Down reverses this in the
 * opposite order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddEventSequence : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing row starts at 0, so the unique index can only be created after the
            // backfill below.
            migrationBuilder.AddColumn<long>(
                name: "Sequence",
                table: "Events",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Rows are numbered 1..n by StoredAt, then AggregateVersion, then Id. For example, two
            // events stored at the same instant with versions 3 and 4 get adjacent numbers in
            // version order. Id breaks any remaining tie, so no two rows share a number.
            migrationBuilder.Sql(@"
                UPDATE ""Events"" SET ""Sequence"" = (
                    SELECT rn FROM (
                        SELECT ""Id"" AS i,
                               row_number() OVER (ORDER BY ""StoredAt"", ""AggregateVersion"", ""Id"") AS rn
                        FROM ""Events""
                    ) WHERE i = ""Events"".""Id""
                );");

            migrationBuilder.CreateIndex(
                name: "IX_Events_Sequence",
                table: "Events",
                column: "Sequence",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before its column.
            migrationBuilder.DropIndex(
                name: "IX_Events_Sequence",
                table: "Events");

            migrationBuilder.DropColumn(
                name: "Sequence",
                table: "Events");
        }
    }
}
