/*
 * Registers the storage layer on a new SQLite file, starts only the storage initialization hosted
 * service to migrate it, and exposes the DbContext factory and provider error detector from that
 * provider. DisposeAsync disposes the provider first and then deletes the file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Sqlite;

namespace ValraVan.Tests.Infrastructure.Inbox;

/// <summary>A temp SQLite file migrated by 075's migrations, as the Standalone profile runs it.</summary>
public sealed class MigratedSqlite : IAsyncDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own database file, so parallel tests do not
    /// share data.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"valravan-infra-{Guid.NewGuid():N}.db");
    private ServiceProvider _provider = null!;

    public IDbContextFactory<ValraVanDbContext> Factory => _provider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>();

    public IProviderErrorDetector ErrorDetector => _provider.GetRequiredService<IProviderErrorDetector>();

    public static async Task<MigratedSqlite> CreateAsync()
    {
        var db = new MigratedSqlite();
        var services = new ServiceCollection().AddLogging();
        // Pooling=False keeps no pooled connection holding the file open once the provider is
        // disposed.
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UseSqlite($"Data Source={db._file};Pooling=False");
        db._provider = services.BuildServiceProvider();
        // Only StorageInitializationService is started; any other hosted services the builder
        // registered stay stopped.
        foreach (var hosted in db._provider.GetServices<IHostedService>().OfType<StorageInitializationService>())
            await hosted.StartAsync(default);
        return db;
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed before the delete so its contexts have let go of the file.
        await _provider.DisposeAsync();
        File.Delete(_file);
    }
}
