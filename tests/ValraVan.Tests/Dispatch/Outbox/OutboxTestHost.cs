using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Outbox;

public sealed record Shipped(string Order, int Qty);

/// <summary>Gateway that records what it is sent and fails while <see cref="FailuresLeft"/> is above zero.</summary>
public sealed class RecordingGateway : IGateway<Shipped>
{
    public List<Shipped> Received { get; } = [];
    public int FailuresLeft { get; set; }

    public Task RouteAsync(Shipped message, CancellationToken ct)
    {
        if (FailuresLeft-- > 0) throw new InvalidOperationException("relay down");
        Received.Add(message);
        return Task.CompletedTask;
    }
}

/// <summary>A second, always-working gateway on the same route.</summary>
public sealed class SecondGateway : IGateway<Shipped>
{
    public int Calls { get; private set; }
    public Task RouteAsync(Shipped message, CancellationToken ct) { Calls++; return Task.CompletedTask; }
}

/// <summary>Stands in for the generated route table.</summary>
internal sealed class Routes(params Type[] gateways) : IOutboxRouteResolver
{
    public IReadOnlyList<Type> GetGatewayTypes(string d) => d == "shipped" ? gateways : [];
    public bool IsMessageRegistered(string d) => d == "shipped";
}

/// <summary>The outbox wired as a host wires it, on one shared SQLite in-memory connection.</summary>
internal sealed class OutboxTestHost : IAsyncDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public RecordingGateway First { get; } = new();
    public SecondGateway Second { get; } = new();
    public ServiceProvider Services { get; }

    public OutboxTestHost(int maxRetries = 5, bool twoGateways = false)
    {
        _connection.Open();
        var services = new ServiceCollection().AddLogging();
        services.AddDispatchOutbox(db => db.UseSqlite(_connection), o =>
            o.UseRetryPolicy("shipped", new OutboxRetryPolicy { MaxRetries = maxRetries }));
        services.AddDispatchDeadLetter(db => db.UseSqlite(_connection));
        services.AddSingleton<IMessageSerializer, JsonMessageSerializer>();
        services.AddSingleton<IMessageTypeRegistry>(new MessageTypeRegistry().Register<Shipped>("shipped"));
        services.AddSingleton<IOutboxRouteResolver>(twoGateways
            ? new Routes(typeof(SecondGateway), typeof(RecordingGateway))
            : new Routes(typeof(RecordingGateway)));
        services.AddSingleton(First).AddSingleton(Second);
        services.AddScoped<OutboxGateway<Shipped>>();
        Services = services.BuildServiceProvider();

        using var scope = Services.CreateScope();
        var outboxDb = scope.ServiceProvider.GetRequiredService<OutboxDbContext>();
        outboxDb.Database.EnsureCreated();
        var deadLetterDb = Services.GetRequiredService<IDbContextFactory<DeadLetterDbContext>>().CreateDbContext();
        // Both contexts share one database: the second model's table is created from its own script.
        deadLetterDb.Database.ExecuteSqlRaw(deadLetterDb.Database.GenerateCreateScript());
    }

    /// <summary>Publishes through the outbox gateway and commits, as a handler's unit of work does.</summary>
    public async Task PublishAsync(Shipped message)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<OutboxGateway<Shipped>>().RouteAsync(message, default);
        await scope.ServiceProvider.GetRequiredService<OutboxDbContext>().SaveChangesAsync();
    }

    public Task<int> PollAsync() => Services.GetRequiredService<OutboxDispatcherService>().ProcessBatchAsync(default);

    public OutboxEntry Single()
    {
        using var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<OutboxDbContext>().OutboxEntries.AsNoTracking().Single();
    }

    /// <summary>Moves a failed entry's back-off into the past.</summary>
    public void ExpireBackoff()
    {
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<OutboxDbContext>().OutboxEntries
            .ExecuteUpdate(s => s.SetProperty(e => e.RetryAfter, DateTimeOffset.UtcNow.AddSeconds(-1)));
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _connection.DisposeAsync();
    }
}
