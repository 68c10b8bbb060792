/*
 * Shows PluginDbContextOptions adapting a plugin's PostgreSQL-shaped EF Core model to a SQLite
 * file. The jsonb and xid columns map to SQLite types, and the xmin row version still refuses a
 * write from a stale context. EnsureSchema is also run against tables created earlier. It adds
 * nullable columns and required columns that have a default, but throws for a required column
 * without one. Each test has its own database file, which Dispose removes along with its side
 * files.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ValraVan.Plugin.SDK.Storage;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.Storage.PluginSdk;

public sealed class PluginDbContextOptionsTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), "vv-plugin-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose()
    {
        // Pooled connections can hold the file open, so the pools are cleared first to let the
        // deletes below succeed.
        SqliteConnection.ClearAllPools();
        // The empty suffix is the database itself, and -wal and -shm are the SQLite journal files
        // that may sit beside it. File.Delete does nothing when a file is absent.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            File.Delete(_file + suffix);
        }
    }

    /// <summary>
    /// Minimal store for the SDK: a SQLite provider over the test file with schema main, creating a
    /// new, unopened connection on each call.
    /// </summary>
    private sealed class SqliteStore(string file) : IPluginRelationalStore
    {
        public string SchemaName => "main";
        public PluginRelationalProvider Provider => PluginRelationalProvider.Sqlite;
        public DbConnection CreateConnection() => new SqliteConnection($"Data Source={file}");
    }

    public sealed class Note
    {
        public int Id { get; set; }
        public string Body { get; set; } = "";
        public string Data { get; set; } = "{}";
        public string? Tag { get; set; }
    }

    /// <summary>
    /// A model written for PostgreSQL. Data is jsonb, and a shadow xmin of type xid is generated by
    /// the database on insert and update and serves as EF's concurrency token.
    /// </summary>
    private sealed class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
    {
        public DbSet<Note> Notes => Set<Note>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var note = modelBuilder.Entity<Note>();
            note.ToTable("Notes");
            note.Property(n => n.Data).HasColumnType("jsonb");
            // The PostgreSQL row version, as a plugin written for PostgreSQL declares it.
            note.Property<uint>("xmin").HasColumnType("xid").ValueGeneratedOnAddOrUpdate().IsConcurrencyToken();
        }
    }

    /// <summary>
    /// The same table with an extra shadow Rank column that has a model default of 5, used to
    /// upgrade a table that was created without it.
    /// </summary>
    private sealed class RankedNotesContext(DbContextOptions<RankedNotesContext> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var note = modelBuilder.Entity<Note>();
            note.ToTable("Notes");
            note.Property<uint>("xmin").HasColumnType("xid").ValueGeneratedOnAddOrUpdate().IsConcurrencyToken();
            // A required column added by a later plugin version, with a model default.
            note.Property<int>("Rank").HasDefaultValue(5);
        }
    }

    /// <summary>
    /// Each call opens a separate context on the same file, so two of them can hold separate copies
    /// of one row.
    /// </summary>
    private NotesContext Open() => new(PluginDbContextOptions.For<NotesContext>(new SqliteStore(_file), "Tests").Options);

    [Fact]
    public async Task A_postgres_shaped_model_gets_a_sqlite_schema_and_stale_writes_are_refused()
    {
        await using (var db = Open())
        {
            PluginDbContextOptions.EnsureSchema(db);
            db.Notes.Add(new Note { Id = 1, Body = "first", Data = """{"a":1}""" });
            await db.SaveChangesAsync();
        }

        await using var first = Open();
        await using var second = Open();
        var mine = await first.Notes.SingleAsync();
        var theirs = await second.Notes.SingleAsync();

        mine.Body = "mine";
        await first.SaveChangesAsync();
        // After the update, the tracked xmin reads 1, refreshed from the database by the save.
        Assert.Equal(1u, first.Entry(mine).Property<uint>("xmin").CurrentValue);

        theirs.Body = "theirs";
        // The second context still holds the xmin it read before the first save, so its update
        // matches no row and EF raises a concurrency exception.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => second.SaveChangesAsync());

        var columns = await first.Database.SqlQuery<string>($"SELECT type AS Value FROM pragma_table_info({"Notes"}) ORDER BY cid").ToListAsync();
        // Only Id and xmin are INTEGER, so xid became INTEGER, and the jsonb Data column became
        // TEXT.
        Assert.Equal(new[] { "INTEGER", "TEXT", "TEXT", "TEXT", "INTEGER" }, columns);
    }

    [Theory]
    [InlineData("\"Body\" TEXT NOT NULL", null)]
    [InlineData("\"Tag\" TEXT", "Notes.Body (NOT NULL with no default)")]
    public void An_existing_database_gains_nullable_columns_but_refuses_required_ones(string column, string? refusal)
    {
        using (var raw = new SqliteConnection($"Data Source={_file}"))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            // The existing table has Id, Data and xmin plus the column under test. The model's
            // other text column is missing, so EnsureSchema must decide whether it can add it.
            cmd.CommandText = $"""CREATE TABLE "Notes" ("Id" INTEGER PRIMARY KEY, "Data" TEXT NOT NULL, "xmin" INTEGER NOT NULL, {column})""";
            cmd.ExecuteNonQuery();
        }

        using var db = Open();
        // Only the row whose table lacks the required Body column expects a refusal, with a
        // message that names the column and the reason.
        if (refusal is not null)
        {
            Assert.Contains(refusal, Assert.Throws<InvalidOperationException>(() => PluginDbContextOptions.EnsureSchema(db)).Message);
            return;
        }

        PluginDbContextOptions.EnsureSchema(db);
        // Tag was added by EnsureSchema, so writing and reading it shows that the new column
        // works.
        db.Notes.Add(new Note { Id = 1, Body = "b", Tag = "t" });
        db.SaveChanges();
        Assert.Equal("t", db.Notes.AsNoTracking().Single().Tag);
    }

    [Fact]
    public void An_existing_database_gains_a_required_column_that_has_a_default()
    {
        using (var raw = new SqliteConnection($"Data Source={_file}"))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            // The existing row means the added Rank column needs a value for rows already present.
            cmd.CommandText = """
                CREATE TABLE "Notes" ("Id" INTEGER PRIMARY KEY, "Body" TEXT NOT NULL, "Data" TEXT NOT NULL, "Tag" TEXT, "xmin" INTEGER NOT NULL);
                INSERT INTO "Notes" VALUES (1, 'b', '{}', NULL, 0);
                """;
            cmd.ExecuteNonQuery();
        }

        using var ranked = new RankedNotesContext(PluginDbContextOptions.For<RankedNotesContext>(new SqliteStore(_file), "Tests").Options);
        PluginDbContextOptions.EnsureSchema(ranked);
        // EF.Property reads the shadow Rank column, which for the pre-existing row must hold the
        // model default of 5.
        Assert.Equal(5, ranked.Set<Note>().Select(n => EF.Property<int>(n, "Rank")).Single());
    }
}
