/*
 * Adds a SQLite table that keeps one long offset and an update time per origin string, and removes
 * it again when the migration is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;


namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddSyncCursors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native date type, so updated_at is declared as TEXT.
            migrationBuilder.CreateTable(
                name: "sync_cursors",
                columns: table => new
                {
                    origin = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    offset = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on origin allows at most one cursor row per origin, so inserting a
                    // duplicate origin fails.
                    table.PrimaryKey("PK_sync_cursors", x => x.origin);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every stored cursor.
            migrationBuilder.DropTable(
                name: "sync_cursors");
        }
    }
}
