using System.Text.Json;
using ValraVan.StandIns;

namespace ValraVan.Tests.Api;

/// <summary>
/// The host with ClickHouse analytics on, against the ClickHouse stand-in holding 036's schema: an
/// inbox event reaches the registered IInboxEventConsumer, which writes it as a row.
/// </summary>
public class ClickHouseHostTests
{
    [Fact]
    public async Task An_inbox_event_lands_as_a_row_of_the_events_table()
    {
        var (standIns, baseUrl) = await StandInServer.StartAsync();
        await using var _ = standIns;
        using var clickHouse = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var schema = await File.ReadAllTextAsync(Path.Combine(RepoRoot(), "ValraVan.Infrastructure.ClickHouse", "schema", "gf_events.sql"));
        // Drops whole lines that start with --, joins the rest, splits on ';' and skips blank
        // pieces, then posts one statement per request. For example, a comment line followed by
        // CREATE DATABASE …; CREATE TABLE …; gives two posts.
        foreach (var statement in string.Join('\n', schema.Split('\n').Where(l => !l.StartsWith("--"))).Split(';').Where(s => s.Trim().Length > 0))
            (await clickHouse.PostAsync("/clickhouse", new StringContent(statement))).EnsureSuccessStatusCode();

        await using var host = await RunningHost.StartAsync(new Dictionary<string, string?>
        {
            ["ClickHouse:ConnectionString"] = $"Host=127.0.0.1;Port={new Uri(baseUrl).Port};Protocol=http;Path=/clickhouse",
        });
        // Waits until the consumer has subscribed, so the heartbeat is sent only after it is
        // listening.
        await host.WaitForLogAsync("Inbox event consumer clickhouse-projection subscribed");

        // A heartbeat note files an inbox row, whose InboxItemEmitted goes out on the bus.
        await host.SimulateHeartbeatAsync(new
        {
            summary = "disk full on build agent 7", entityKey = "host:agent-7", source = "ci",
            metadata = new Dictionary<string, string> { ["tenantId"] = "tenant-ch" },
        });

        var row = await host.UntilAsync("the inbox row in ClickHouse", async () =>
        {
            var rows = await clickHouse.GetStringAsync("/clickhouse?query=" + Uri.EscapeDataString("SELECT * FROM valravan.gf_events FORMAT JSONEachRow"));
            // Each response line is one JSON row. The Cast to JsonElement? lets FirstOrDefault
            // give null while no row matches, where a plain JsonElement would give a default value
            // instead.
            return rows.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).Cast<JsonElement?>()
                .FirstOrDefault(r => r!.Value.GetProperty("event_type").GetString() == "inbox.item.emitted"
                                     && r.Value.GetProperty("summary").GetString()!.Contains("disk full on build agent 7"));
        });
        Assert.Equal("tenant-ch", row.GetProperty("tenant_id").GetString());
        // The row's source is heartbeat, the path the note came in by, and not the note's own
        // source value ci.
        Assert.Equal("heartbeat", row.GetProperty("source").GetString());
    }

    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "ValraVan.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }
}
