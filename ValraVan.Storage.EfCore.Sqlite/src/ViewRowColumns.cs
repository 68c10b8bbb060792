/*
 * Adds four columns to the ORegs and Views tables on upgrade and drops exactly those four on
 * downgrade, so Down reverses Up column for column. Each non-nullable column gets a default so
 * that rows already in the table receive a value when the column is added.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <summary>
    /// Alters ORegs and Views, tables no ValraVan schema holds; it has no DbContext or Migration
    /// attribute, so EF never runs it (it once stood as InitialSqlite's Up).
    /// </summary>
    public partial class ViewRowColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing ORegs rows are filled with a
            // zero-length blob rather than NULL.
            migrationBuilder.AddColumn<byte[]>(
                name: "ContentRow",
                table: "ORegs",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);

            // The Guid is stored as SQLite TEXT and is nullable, so existing rows simply hold NULL
            // and no default is needed.
            migrationBuilder.AddColumn<Guid>(
                name: "ActiveViewOrderingId",
                table: "Views",
                type: "TEXT",
                nullable: true);

            // Existing Views rows start with 0 here.
            migrationBuilder.AddColumn<int>(
                name: "ElementCount",
                table: "Views",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<byte[]>(
                name: "FullItemRow",
                table: "Views",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removing the columns again loses whatever data they held.
            migrationBuilder.DropColumn(
                name: "ContentRow",
                table: "ORegs");

            migrationBuilder.DropColumn(
                name: "ActiveViewOrderingId",
                table: "Views");

            migrationBuilder.DropColumn(
                name: "ElementCount",
                table: "Views");

            migrationBuilder.DropColumn(
                name: "FullItemRow",
                table: "Views");
        }
    }
}
