/*
 * Creates, and on rollback drops, the SQLite table that stores heartbeat triage settings as one
 * JSON text per string id, along with an update time and an optional updater name.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddHeartbeatTriageSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The DateTime column is stored as TEXT, the same way as the other timestamps in the
            // model.
            migrationBuilder.CreateTable(
                name: "heartbeat_triage_settings",
                columns: table => new
                {
                    id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    settings_json = table.Column<string>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_by = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The id alone is the key, so a second row with an existing id is rejected.
                    table.PrimaryKey("PK_heartbeat_triage_settings", x => x.id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback deletes every stored settings row with the table.
            migrationBuilder.DropTable(
                name: "heartbeat_triage_settings");
        }
    }
}
