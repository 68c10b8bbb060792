/*
 * Schema migration that adds a tenant_aliases table mapping each alias to a tenant id with a
 * creation time, and removes it on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations;

/// <inheritdoc />
public partial class AddTenantAliases : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The SQLite column types are given explicitly, so created_at is stored as TEXT.
        migrationBuilder.CreateTable(
            name: "tenant_aliases",
            columns: table => new
            {
                tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                alias = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The key is alias alone, so an alias points to exactly one tenant while one
                // tenant may own several aliases, and a duplicate alias insert fails.
                table.PrimaryKey("PK_tenant_aliases", x => x.alias);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also discards every stored alias.
        migrationBuilder.DropTable(
            name: "tenant_aliases");
    }
}
