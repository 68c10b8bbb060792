/*
 * Wires storage into a service collection the way a host would: EF Core storage on an in-memory
 * SQLite connection, the resilience policy and the Dispatch inbox. It then resolves services from
 * one scope to check that the inbox, unit of work and resilience policy all come from that wiring.
 * The last check reads through a context from the factory, showing that the inbox write reached
 * the shared database and not just a tracked object.
 */
using Dispatch.IO;
using Dispatch.IO.Inbox.EfCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Extensions;

namespace ValraVan.Tests.Storage.EfCore;

public class EfCoreRegistrationTests
{
    [Fact]
    public async Task UseEfCore_wires_the_unit_of_work_stores_and_inbox_on_one_scoped_context()
    {
        // The connection is opened here and handed to UseSqlite. Every context, scoped or made by
        // the factory, therefore shares one in-memory database, which lives until the connection
        // is disposed.
        await using var connection = new SqliteConnection("DataSource=:memory:");
        await connection.OpenAsync();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IProviderErrorDetector, DefaultProviderErrorDetector>();
        services.AddEfCoreResilience();
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UseEfCore<ValraVanDbContext>(o => o.UseSqlite(connection));
        services.AddDispatchInbox<ValraVanDbContext>();

        // ValidateScopes makes the provider throw when a scoped service is resolved from the root.
        // Resolving IResiliencePolicy and the context factory from the root below therefore also
        // shows that neither is registered as scoped.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
        // The schema must exist on the shared connection before the inbox store writes.
        await db.Database.EnsureCreatedAsync();

        var inbox = scope.ServiceProvider.GetRequiredService<IInboxStore>();
        Assert.True(await inbox.TryAddAsync(new InboxEntry { IdempotencyKey = "k", MessageType = "T", Payload = [1] }, default));
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IUnitOfWork>());
        Assert.IsType<EfCoreResiliencePolicy>(provider.GetRequiredService<IResiliencePolicy>());
        await using var fromFactory = await provider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>().CreateDbContextAsync();
        Assert.Equal(1, await fromFactory.Set<InboxEntry>().CountAsync());
    }
}
