using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Secrets.Local;
using ValraVan.Storage.EfCore;

namespace ValraVan.Tests.Infrastructure.MultiTenant;

/// <summary>The workspace's re-homing of its placeholder rows, on the Standalone profile's SQLite.</summary>
public sealed class WorkspaceTenantMigrationTests : IDisposable
{
    private readonly string _secrets = Path.Combine(Path.GetTempPath(), $"vv-twm-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_secrets);

    private sealed class Workspace : IWorkspaceTenant
    {
        public string? TenantId => "acme";
    }

    [Fact]
    public async Task On_SQLite_rows_stamped_with_the_placeholder_move_to_the_workspace_tenant_and_others_stay()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var services = new ServiceCollection()
            .AddDbContext<ValraVanDbContext>(o => o.UseSqlite(connection))
            .BuildServiceProvider();
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
            db.Database.EnsureCreated();
            await db.Database.ExecuteSqlRawAsync("""create table plugin_notes ("Id" text primary key, tenant_id text, tenant_name text)""");
            foreach (var (id, tenant, name) in new[] { ("1", "local", "x"), ("2", "other", "y") })
                await db.Database.ExecuteSqlAsync($"insert into plugin_notes values ({id}, {tenant}, {name})");
        }

        var secrets = new LocalSecretProvider(new LocalSecretStore(
            new LocalSecretOptions { FilePath = _secrets },
            new AesGcmSecretProtector(new byte[32])));
        var migration = new WorkspaceTenantMigration(services.GetRequiredService<IServiceScopeFactory>(), new Workspace(),
            secrets, new ConfigurationBuilder().Build(), NullLogger<WorkspaceTenantMigration>.Instance);
        await migration.StartAsync(CancellationToken.None);

        using var read = connection.CreateCommand();
        read.CommandText = "select group_concat(\"Id\" || '=' || tenant_id, ',') from (select * from plugin_notes order by \"Id\")";
        Assert.Equal("1=acme,2=other", await read.ExecuteScalarAsync());
        using var aliases = connection.CreateCommand();
        aliases.CommandText = "select tenant_id from tenant_aliases where alias = $alias";
        aliases.Parameters.AddWithValue("$alias", "local");
        Assert.Equal("acme", await aliases.ExecuteScalarAsync());
    }
}
