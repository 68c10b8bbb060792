/*
 * Creates the PostgreSQL schema for collective operations and their members, and removes it again
 * on rollback. Up first builds the parent table collective_op, keyed by tenant and op id. It then
 * builds the child table collective_op_member, whose rows point at a parent by op_id and are
 * deleted along with it, and finally adds two lookup indexes. Down drops the child table before
 * the parent, since the foreign key from member to op depends on the parent table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.CollectiveOps.Infrastructure.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Counts, fraction and status are stored as separate columns with no constraint
            // linking them, so keeping them consistent is left to whatever writes the rows.
            migrationBuilder.CreateTable(
                name: "collective_op",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    op_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    action_ref = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    status = table.Column<int>(type: "integer", nullable: false),
                    achieved = table.Column<int>(type: "integer", nullable: false),
                    total = table.Column<int>(type: "integer", nullable: false),
                    failed = table.Column<int>(type: "integer", nullable: false),
                    diverged = table.Column<int>(type: "integer", nullable: false),
                    achieved_fraction = table.Column<double>(type: "double precision", nullable: false),
                    goal_reached_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // On its own, the composite key would let the same op_id repeat under
                    // different tenants.
                    table.PrimaryKey("PK_collective_op", x => new { x.tenant_id, x.op_id });
                    // This alternate key makes op_id unique across all tenants, which lets the
                    // member table reference an op by op_id alone, without tenant_id.
                    table.UniqueConstraint("AK_collective_op_op_id", x => x.op_id);
                });

            // Built after collective_op because its foreign key needs the parent table and its
            // unique op_id to exist already.
            migrationBuilder.CreateTable(
                name: "collective_op_member",
                columns: table => new
                {
                    op_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    member_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    entity_ref = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                    achieved = table.Column<bool>(type: "boolean", nullable: false),
                    predicate_state = table.Column<int>(type: "integer", nullable: false),
                    attempt = table.Column<int>(type: "integer", nullable: false),
                    action_outcome = table.Column<int>(type: "integer", nullable: true),
                    last_error = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    diverged = table.Column<bool>(type: "boolean", nullable: false),
                    regressed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    achieved_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // A member_id only has to be unique within one op, so the same member_id can
                    // appear under different ops.
                    table.PrimaryKey("PK_collective_op_member", x => new { x.op_id, x.member_id });
                    // Cascade means deleting a collective_op row also deletes every member row
                    // that points at it.
                    table.ForeignKey(
                        name: "FK_collective_op_member_collective_op_op_id",
                        column: x => x.op_id,
                        principalTable: "collective_op",
                        principalColumn: "op_id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Serves lookups of all ops belonging to one tenant.
            migrationBuilder.CreateIndex(
                name: "ix_collective_op_tenant_id",
                table: "collective_op",
                column: "tenant_id");

            // Serves lookups of all members of one op, including the search for referencing rows
            // during a cascade delete.
            migrationBuilder.CreateIndex(
                name: "ix_collective_op_member_op_id",
                table: "collective_op_member",
                column: "op_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The member table goes first because its foreign key depends on collective_op.
            migrationBuilder.DropTable(
                name: "collective_op_member");

            migrationBuilder.DropTable(
                name: "collective_op");
        }
    }
}
