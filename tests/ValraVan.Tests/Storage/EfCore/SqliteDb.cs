using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ValraVan.Storage.EfCore;

namespace ValraVan.Tests.Storage.EfCore;

/// <summary>An in-memory SQLite database with 073's schema, alive while the connection is open.</summary>
internal sealed class SqliteDb : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public SqliteDb()
    {
        _connection.Open();
        using var db = NewContext();
        db.Database.EnsureCreated();
    }

    public ValraVanDbContext NewContext() =>
        new(new DbContextOptionsBuilder<ValraVanDbContext>().UseSqlite(_connection).Options);

    public void Dispose() => _connection.Dispose();
}
