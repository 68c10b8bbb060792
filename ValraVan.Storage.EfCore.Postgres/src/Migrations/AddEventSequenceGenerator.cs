/*
 * Adds a bigint sequence for the Events table's Sequence column and starts it just past the
 * highest value already stored; rolling back drops that sequence.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ValraVan.Storage.EfCore.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class AddEventSequenceGenerator : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS lets this run without error when the sequence is already there, so the
            // setval below still repositions it.
            migrationBuilder.Sql(
                """
                CREATE SEQUENCE IF NOT EXISTS "Events_Sequence_seq" AS bigint INCREMENT BY 1 MINVALUE 1;
                """);

            // With false, the next nextval returns this exact value: max 41 gives 42, and an empty
            // table gives 1, matching MINVALUE 1.
            migrationBuilder.Sql(
                """
                SELECT setval(
                    '"Events_Sequence_seq"',
                    COALESCE((SELECT MAX("Sequence") FROM "Events"), 0) + 1,
                    false);
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS makes rollback a no-op when the sequence is absent.
            migrationBuilder.Sql(
                """
                DROP SEQUENCE IF EXISTS "Events_Sequence_seq";
                """);
        }
    }
}
