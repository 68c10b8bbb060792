using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;

namespace ValraVan.Tests.Api;

/// <summary>One host started in Development, which validates every service's lifetime at build.</summary>
public sealed class DevelopmentHostFixture : IAsyncLifetime
{
    public RunningHost Host { get; private set; } = null!;

    public async Task InitializeAsync() =>
        Host = await RunningHost.StartAsync(new Dictionary<string, string?> { ["ASPNETCORE_ENVIRONMENT"] = "Development" });

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// Dispatch and the background work joined in the running host: the experience outbox, the
/// SignalR hub, collective-op election over the inbox lifecycle rows, and a clean start.
/// </summary>
public sealed class DispatchHostTests(DevelopmentHostFixture fixture) : IClassFixture<DevelopmentHostFixture>
{
    private RunningHost Host => fixture.Host;

    private SqliteConnection Db()
    {
        var db = new SqliteConnection($"Data Source={Path.Combine(Host.Home, "valravan.db")};Pooling=False");
        db.Open();
        return db;
    }

    [Fact]
    public async Task Development_start_builds_every_service_and_migrates_the_tenant_without_error()
    {
        using var live = await Host.Http.GetAsync("/health/live");
        Assert.Equal(HttpStatusCode.OK, live.StatusCode);
        Assert.DoesNotContain("Tenant migration did not complete", Host.Log);
    }

    [Fact]
    public async Task Creating_an_experience_puts_its_event_in_the_outbox_and_the_dispatcher_settles_it()
    {
        using var created = await Host.Http.PostAsJsonAsync("/api/experiences", new
        {
            category = "testing", title = "Outbox", description = "d", problem = "p", solution = "s", outcome = "o", createdBy = "t",
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        var deadline = DateTime.UtcNow.AddSeconds(30);
        long? status = null;
        while (DateTime.UtcNow < deadline && status != 2)
        {
            await Task.Delay(500);
            using var db = Db();
            using var read = db.CreateCommand();
            read.CommandText = "select Status from OutboxEntries where MessageType = 'experience-created-event'";
            status = (long?)await read.ExecuteScalarAsync();
        }
        Assert.Equal(2, status); // EntryStatus.Dispatched
    }

    [Fact]
    public async Task Collective_op_elects_the_tenants_inbox_items_of_the_schemes_adapter_that_match()
    {
        var empty = await Launch("status == \"new\"");
        Assert.Equal(0, empty.GetProperty("total").GetInt32());
        var tenant = empty.GetProperty("tenantId").GetString()!;

        using (var db = Db())
        using (var seed = db.CreateCommand())
        {
            seed.CommandText = """
                insert into inbox_lifecycle_status (tenant_id, adapter_key, entity_id, status_id) values
                ($t, 'jira-issue', 'PRJ-1', 'new'), ($t, 'jira-issue', 'PRJ-2', 'new'), ($t, 'jira-issue', 'PRJ-3', 'done'),
                ($t, 'github-issue', 'o/r#1', 'new'), ('other-tenant', 'jira-issue', 'PRJ-9', 'new')
                """;
            seed.Parameters.AddWithValue("$t", tenant);
            await seed.ExecuteNonQueryAsync();
        }

        Assert.Equal(2, (await Launch("status == \"new\"")).GetProperty("total").GetInt32());
        Assert.Equal(3, (await Launch(null)).GetProperty("total").GetInt32());
    }

    private async Task<JsonElement> Launch(string? electionPredicate)
    {
        var result = await Host.CallToolAsync("collective_op_launch",
            new { schemeId = "jira-issue", transition = "ack", electionPredicate });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    [Fact]
    public async Task SignalR_client_signs_in_to_the_hub_dispatches_under_the_default_policy_and_acks()
    {
        // The hub is behind the host's sign-in.
        using (var anonymous = new HttpClient { BaseAddress = new Uri(Host.BaseUrl) })
        using (var refused = await anonymous.PostAsync("/hubs/dispatch/negotiate?negotiateVersion=1", null))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        await using var hub = new HubConnectionBuilder()
            .WithUrl(Host.BaseUrl + "/hubs/dispatch", o => o.AccessTokenProvider = () => Task.FromResult<string?>(RunningHost.Token))
            .Build();
        await hub.StartAsync();
        // Each dispatch passes the per-message authorization, whose default policy is "Authenticated".
        await hub.InvokeAsync("Dispatch", "webhook-registration-changed", JsonSerializer.SerializeToElement(new { sourceId = "s" }));
        var unknown = await Assert.ThrowsAsync<HubException>(() =>
            hub.InvokeAsync("Dispatch", "no-such-type", JsonSerializer.SerializeToElement(new { })));
        Assert.Contains("Unknown message type", unknown.Message);
        // An acknowledgement for a delivery this server does not hold is accepted and ignored.
        await hub.InvokeAsync("Ack", "no-such-delivery");
    }
}
