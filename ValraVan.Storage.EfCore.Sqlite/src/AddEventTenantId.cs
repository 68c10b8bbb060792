/*
 * Adds a nullable tenant column to the Events table and indexes it, and Down removes both.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddEventTenantId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing event rows stay valid without a default and keep a null
            // tenant.
            migrationBuilder.AddColumn<string>(
                name: "TenantId",
                table: "Events",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            // Runs after the column exists, and is not unique, so many events can share one
            // tenant.
            migrationBuilder.CreateIndex(
                name: "IX_Events_TenantId",
                table: "Events",
                column: "TenantId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the column below, which it depends on.
            migrationBuilder.DropIndex(
                name: "IX_Events_TenantId",
                table: "Events");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Events");
        }
    }
}
