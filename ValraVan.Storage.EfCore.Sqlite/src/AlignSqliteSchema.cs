using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ValraVan.Storage.EfCore.Sqlite.Migrations
{
    /// <summary>
    /// The steps between the earlier migrations' target models that none of their Up methods
    /// takes: the legacy saga tables go, the Dispatch inbox and federation peers arrive, and
    /// inbox_items and Events gain the columns the model snapshot records. Its target is the
    /// snapshot.
    /// </summary>
    [DbContext(typeof(ValraVanDbContext))]
    [Migration("20260828000000_AlignSqliteSchema")]
    public class AlignSqliteSchema : Migration
    {
        /// <summary>
        /// Built on first read and then reused, so the snapshot model is constructed at most once
        /// per migration instance.
        /// </summary>
        private IModel _targetModel;

        /// <inheritdoc />
        public override IModel TargetModel => _targetModel ??= new ValraVanDbContextModelSnapshot().Model;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Saga rows are lost with these tables, and Down recreates them empty.
            migrationBuilder.DropTable(
                name: "saga_events");

            migrationBuilder.DropTable(
                name: "saga_instances");

            // Existing rows need a value for a non-null column, so each of them gets "[]".
            migrationBuilder.AddColumn<string>(
                name: "approver_targets",
                table: "inbox_items",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // SQLite does not enforce the maxLength values on TEXT columns. They only reach the EF
            // model.
            migrationBuilder.CreateTable(
                name: "federation_peers",
                columns: table => new
                {
                    Fingerprint = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Generation = table.Column<int>(type: "INTEGER", nullable: false),
                    IdentityDocument = table.Column<byte[]>(type: "BLOB", nullable: false),
                    IsTrusted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    RevokedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RevokedReason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    SignaturePublicKey = table.Column<byte[]>(type: "BLOB", nullable: false),
                    TrustedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Fingerprint is the key, so each peer can appear only once.
                    table.PrimaryKey("PK_federation_peers", x => x.Fingerprint);
                });

            // The time columns here are INTEGER longs, unlike the TEXT DateTime columns of
            // federation_peers.
            migrationBuilder.CreateTable(
                name: "InboxEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    LockedUntil = table.Column<long>(type: "INTEGER", nullable: true),
                    MaxRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Metadata = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: true),
                    Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ProcessedAt = table.Column<long>(type: "INTEGER", nullable: true),
                    RetryAfter = table.Column<long>(type: "INTEGER", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InboxEntries", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_federation_peers_IsTrusted",
                table: "federation_peers",
                column: "IsTrusted");

            // Unique index: inserting a second entry with the same IdempotencyKey fails.
            migrationBuilder.CreateIndex(
                name: "IX_InboxEntries_IdempotencyKey",
                table: "InboxEntries",
                column: "IdempotencyKey",
                unique: true);

            // Column order matters. Lookups can use this index only when they filter on Status
            // first.
            migrationBuilder.CreateIndex(
                name: "IX_InboxEntries_Pending",
                table: "InboxEntries",
                columns: new[] { "Status", "RetryCount", "CreatedAt" });

            // The values in embedding_vector are lost. Down brings the column back with every row
            // null.
            migrationBuilder.DropColumn(
                name: "embedding_vector",
                table: "inbox_items");

            migrationBuilder.AddColumn<string>(
                name: "presented_json",
                table: "inbox_items",
                type: "TEXT",
                nullable: true);

            // Existing rows start at presenter_version 0.
            migrationBuilder.AddColumn<int>(
                name: "presenter_version",
                table: "inbox_items",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable, so events already stored keep a null CommitId.
            migrationBuilder.AddColumn<long>(
                name: "CommitId",
                table: "Events",
                type: "INTEGER",
                nullable: true);

            // Must follow the presenter_version AddColumn, since the index covers that column.
            migrationBuilder.CreateIndex(
                name: "ix_inbox_presenter_version",
                table: "inbox_items",
                columns: new[] { "content_type", "presenter_version" });

            // Must follow the CommitId AddColumn for the same reason.
            migrationBuilder.CreateIndex(
                name: "IX_Events_CommitId_Sequence",
                table: "Events",
                columns: new[] { "CommitId", "Sequence" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the indexes before the columns they cover, reversing Up's order.
            migrationBuilder.DropIndex(
                name: "ix_inbox_presenter_version",
                table: "inbox_items");

            migrationBuilder.DropIndex(
                name: "IX_Events_CommitId_Sequence",
                table: "Events");

            migrationBuilder.DropColumn(
                name: "presenter_version",
                table: "inbox_items");

            migrationBuilder.DropColumn(
                name: "CommitId",
                table: "Events");

            migrationBuilder.DropColumn(
                name: "presented_json",
                table: "inbox_items");

            // Recreated as a nullable TEXT column with no data.
            migrationBuilder.AddColumn<string>(
                name: "embedding_vector",
                table: "inbox_items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.DropTable(
                name: "federation_peers");

            migrationBuilder.DropTable(
                name: "InboxEntries");

            // The approver_targets values are lost on the way down.
            migrationBuilder.DropColumn(
                name: "approver_targets",
                table: "inbox_items");

            // The saga tables are recreated with their original shape but hold no rows.
            migrationBuilder.CreateTable(
                name: "saga_events",
                columns: table => new
                {
                    seq = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    details = table.Column<string>(type: "TEXT", nullable: false),
                    saga_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    status = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false)
                },
                constraints: table =>
                {
                    // seq is an autoincrement key, so the ids restart with the new table.
                    table.PrimaryKey("PK_saga_events", x => x.seq);
                });

            migrationBuilder.CreateTable(
                name: "saga_instances",
                columns: table => new
                {
                    saga_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    completed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    error = table.Column<string>(type: "TEXT", nullable: true),
                    instance_json = table.Column<string>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    session_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    status = table.Column<string>(type: "TEXT", maxLength: 48, nullable: false),
                    tenant_id = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_saga_instances", x => x.saga_id);
                });

            // The indexes come after both saga tables exist, because each one needs its table.
            migrationBuilder.CreateIndex(
                name: "ix_saga_events_saga_id",
                table: "saga_events",
                column: "saga_id");

            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_created_at",
                table: "saga_instances",
                column: "created_at");

            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_tenant_session",
                table: "saga_instances",
                columns: new[] { "tenant_id", "session_id" });

            migrationBuilder.CreateIndex(
                name: "ix_saga_instances_tenant_status",
                table: "saga_instances",
                columns: new[] { "tenant_id", "status" });
        }
    }
}
