/*
 * Runs the EF Core data source against SQLite in memory, resolving it from the same registrations
 * the application adds, with a publisher that drops every message. Writes happen in one scope and
 * reads in a fresh one. A passing read therefore shows the row reached the database, not just a
 * context's tracked entities. One test checks the repository, projection and health facets; the
 * other checks commit and rollback.
 */
using Dispatch;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Ambient.DataSource;
using ValraVan.Ambient.EfCore.Extensions;
using ValraVan.Domain.Entities;
using ValraVan.Storage.EfCore;

namespace ValraVan.Tests.Ambient;

public sealed class EfCoreEnterpriseDataSourceTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while a connection to it is open, so this one stays
    /// open for the whole test and every DbContext shares it.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ServiceProvider _services;

    public EfCoreEnterpriseDataSourceTests()
    {
        _connection.Open();
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IPublisher, NoPublisher>()
            .AddDbContext<ValraVanDbContext>(o => o.UseSqlite(_connection));
        services.AddAmbientEfCore<ValraVanDbContext>();
        _services = services.BuildServiceProvider();
        using var scope = _services.CreateScope();
        // Creates the schema once, before any test scope writes to it.
        scope.ServiceProvider.GetRequiredService<ValraVanDbContext>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        _services.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task Repository_round_trips_an_entity_and_facets_share_the_data_source()
    {
        var tenant = Tenant.Create("t1", "Acme", "realm", "ns", "db", "role");
        await using (var scope = _services.CreateAsyncScope())
        {
            var source = scope.ServiceProvider.GetRequiredService<IEnterpriseDataSource>();
            // Within a scope, the data source and the repositories facet are the same instance.
            Assert.Same(source, scope.ServiceProvider.GetRequiredService<IEntityRepositories>());
            await source.GetRepository<Tenant>().InsertAsync(tenant);
            var health = await source.CheckHealthAsync();
            // Exactly one health entry is expected, keyed "efcore".
            Assert.Equal(["efcore"], health.Keys);
            Assert.True(health["efcore"]);
        }

        await using var read = _services.CreateAsyncScope();
        var found = await read.ServiceProvider.GetRequiredService<IEnterpriseDataSource>()
            .GetProjection<Tenant>().FindOneAsync(t => t.Id == tenant.Id);
        Assert.Equal("Acme", found?.TenantName);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Transaction_commit_keeps_and_rollback_drops_the_writes(bool commit)
    {
        var tenant = Tenant.Create("t2", "Tx", "realm", "ns", "db", "role");
        await using (var scope = _services.CreateAsyncScope())
        {
            var source = scope.ServiceProvider.GetRequiredService<IEnterpriseDataSource>();
            // The insert runs inside the transaction; after a rollback, leaving the scope must
            // leave no row behind.
            await using var tx = await source.BeginTransactionAsync();
            await source.GetRepository<Tenant>().InsertAsync(tenant);
            if (commit) await tx.CommitAsync();
            else await tx.RollbackAsync();
        }

        await using var read = _services.CreateAsyncScope();
        var found = await read.ServiceProvider.GetRequiredService<IEnterpriseDataSource>()
            .GetProjection<Tenant>().FindOneAsync(t => t.Id == tenant.Id);
        Assert.Equal(commit, found is not null);
    }

    /// <summary>
    /// Fills the publisher dependency without sending anything.
    /// </summary>
    private sealed class NoPublisher : IPublisher
    {
        public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class => Task.CompletedTask;
        public ValueTask Fire<TMessage>(TMessage message) where TMessage : class => ValueTask.CompletedTask;
    }
}
