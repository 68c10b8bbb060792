/*
 * Tests the ClickHouse analytics projection. ClickHouseInboxConsumer turns inbox bus events into
 * ClickHouseEventRow records and passes them to a writer. UseClickHouseAnalytics uses
 * configuration to choose the writer implementation and to decide whether the consumer is
 * registered. RecordingWriter keeps rows in a list, in insert order, for inspection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Inbox.Contracts;
using ValraVan.Infrastructure;
using ValraVan.Infrastructure.ClickHouse;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Tests.Infrastructure.ClickHouse;

public class ClickHouseProjectionTests
{
    private sealed class RecordingWriter : IClickHouseEventWriter
    {
        public List<ClickHouseEventRow> Rows { get; } = [];

        public Task InsertAsync(ClickHouseEventRow row, CancellationToken cancellationToken = default)
        {
            Rows.Add(row);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Fixes source, content type, title and priority and varies only id and tenant, so the
    /// blank-tenant and empty-id cases can be built from it.
    /// </summary>
    private static InboxBusEvent Emitted(Guid id, string tenant) => new InboxBusEvent.Emitted(new InboxItemEmitted
    {
        ItemId = id, TenantId = tenant, Source = "github", ContentType = "github.push", Title = "t", Priority = "high",
    });

    [Fact]
    public async Task Inbox_events_become_rows_and_degenerate_ones_are_dropped()
    {
        var writer = new RecordingWriter();
        var consumer = new ClickHouseInboxConsumer(writer, NullLogger<ClickHouseInboxConsumer>.Instance);
        var id = Guid.NewGuid();
        var changedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        await consumer.HandleAsync(Emitted(id, "t1"), default);
        await consumer.HandleAsync(new InboxBusEvent.StatusChanged(new InboxItemStatusChanged
        {
            ItemId = id, TenantId = "t1", Source = "github", OldStatus = "pending", NewStatus = "done", ChangedAt = changedAt,
        }), default);
        // An emission with a whitespace tenant and one with an empty id are both dropped, so only
        // two rows reach the writer.
        await consumer.HandleAsync(Emitted(Guid.NewGuid(), "  "), default);
        await consumer.HandleAsync(Emitted(Guid.Empty, "t1"), default);

        // The emitted row uses the item id as EventId with status pending and an empty aggregate
        // key. The status-change row appends ":" and ChangedAt in round-trip format to the id, so
        // successive changes of one item get distinct ids. Its tags are the old and new status.
        Assert.Collection(writer.Rows,
            r => Assert.Equal((id.ToString(), "inbox.item.emitted", "pending", ""), (r.EventId, r.EventType, r.Status, r.AggregateKey)),
            r =>
            {
                Assert.Equal(id + ":" + changedAt.ToString("O"), r.EventId);
                Assert.Equal(["pending", "done"], r.Tags);
                Assert.Equal("status: pending → done", r.Title);
            });
    }

    /// <summary>
    /// Without a connection string the no-op writer is used and no consumer is registered, even
    /// with projection on. With a connection string, ProjectInboxEvents alone decides whether the
    /// consumer is added.
    /// </summary>
    [Theory]
    [InlineData(null, true, "NoOpClickHouseEventWriter", 0)]
    [InlineData("Host=ch;Port=8123", true, "ClickHouseEventWriter", 1)]
    [InlineData("Host=ch;Port=8123", false, "ClickHouseEventWriter", 0)]
    public void Connection_string_decides_writer_and_projection(string? connection, bool project, string writer, int consumers)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ClickHouse:ConnectionString"] = connection,
            ["ClickHouse:ProjectInboxEvents"] = project.ToString(),
        }).Build();
        var services = new ServiceCollection().AddLogging();
        new InfrastructureBuilder(services, config).UseClickHouseAnalytics();
        using var sp = services.BuildServiceProvider();

        Assert.Equal(writer, sp.GetRequiredService<IClickHouseEventWriter>().GetType().Name);
        Assert.Equal(consumers, sp.GetServices<IInboxEventConsumer>().Count());
    }
}
