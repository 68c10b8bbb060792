/*
 * Shares one Development host across tests that check dispatch and background work end to end. The
 * tests see results by polling the host's database or log, by calling the collective_op_launch
 * tool through Launch, or through a SignalR client signed in with RunningHost.Token. The election
 * test writes inbox_lifecycle_status rows directly and compares the elected totals before and
 * after, first asserting that none are elected.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace ValraVan.Tests.Api;

/// <summary>One host started in Development, which validates every service's lifetime at build.</summary>
public sealed class DevelopmentHostFixture : HostFixture
{
    /// <summary>
    /// Each read returns a fresh dictionary that holds only the environment name.
    /// </summary>
    protected override Dictionary<string, string?> Settings => new() { ["ASPNETCORE_ENVIRONMENT"] = "Development" };
}

/// <summary>
/// Dispatch and the background work joined in the running host: the experience outbox, the
/// SignalR hub, collective-op election over the inbox lifecycle rows, and a clean start.
/// </summary>
public sealed class DispatchHostTests(DevelopmentHostFixture fixture) : IClassFixture<DevelopmentHostFixture>
{
    private RunningHost Host => fixture.Host;

    [Fact]
    public void Development_start_builds_every_service_and_migrates_the_tenant_without_error() =>
        Assert.DoesNotContain("Tenant migration did not complete", Host.Log);

    [Fact]
    public async Task Creating_an_experience_puts_its_event_in_the_outbox_and_the_dispatcher_settles_it()
    {
        await RunningHost.CreateExperienceAsync(Host.Http, "Outbox");

        // Polls the outbox table until the experience-created-event row reaches the dispatched
        // status.
        await Host.UntilAsync("the outbox entry to be dispatched", async () =>
        {
            using var db = Host.OpenDb();
            using var read = db.CreateCommand();
            read.CommandText = "select Status from OutboxEntries where MessageType = $type";
            read.Parameters.AddWithValue("$type", "experience-created-event");
            // ExecuteScalarAsync gives null while no row of this type exists, so the cast yields
            // null; any status other than 2 also returns null and the wait goes on.
            return (long?)await read.ExecuteScalarAsync() == 2 ? "dispatched" : null; // EntryStatus.Dispatched
        });
    }

    [Fact]
    public async Task Collective_op_elects_the_tenants_inbox_items_of_the_schemes_adapter_that_match()
    {
        // Before anything is seeded, nothing matches and the total is 0.
        Assert.Equal(0, (await Launch("status == \"new\"")).GetProperty("total").GetInt32());

        using (var db = Host.OpenDb())
        using (var seed = db.CreateCommand())
        {
            seed.CommandText = "insert into inbox_lifecycle_status (tenant_id, adapter_key, entity_id, status_id) values ($t, $a, $e, $s)";
            // Five rows: this tenant's jira-issue PRJ-1 and PRJ-2 as new and PRJ-3 as done, its
            // github-issue o/r#1 as new, and another tenant's PRJ-9 as new. Only this tenant's
            // jira-issue rows are candidates, so the predicate keeps PRJ-1 and PRJ-2 (2) and no
            // predicate keeps all three (3).
            foreach (var (tenant, adapter, entity, status) in new[]
            {
                (Host.TenantId, "jira-issue", "PRJ-1", "new"), (Host.TenantId, "jira-issue", "PRJ-2", "new"), (Host.TenantId, "jira-issue", "PRJ-3", "done"),
                (Host.TenantId, "github-issue", "o/r#1", "new"), ("other-tenant", "jira-issue", "PRJ-9", "new"),
            })
            {
                // The same command is reused for every row, so the previous row's parameters are
                // cleared first.
                seed.Parameters.Clear();
                seed.Parameters.AddWithValue("$t", tenant);
                seed.Parameters.AddWithValue("$a", adapter);
                seed.Parameters.AddWithValue("$e", entity);
                seed.Parameters.AddWithValue("$s", status);
                await seed.ExecuteNonQueryAsync();
            }
        }

        Assert.Equal(2, (await Launch("status == \"new\"")).GetProperty("total").GetInt32());
        Assert.Equal(3, (await Launch(null)).GetProperty("total").GetInt32());
    }

    /// <summary>
    /// Calls collective_op_launch for the jira-issue scheme's ack transition. A null predicate is
    /// sent as it is, and the data object of the tool result is returned.
    /// </summary>
    private async Task<JsonElement> Launch(string? electionPredicate) =>
        (await Host.CallToolOkAsync("collective_op_launch", new { schemeId = "jira-issue", transition = "ack", electionPredicate })).GetProperty("data");

    [Fact]
    public async Task SignalR_client_signs_in_to_the_hub_dispatches_under_the_default_policy_and_acks()
    {
        // The hub is behind the host's sign-in.
        using (var anonymous = Host.Anonymous())
        using (var refused = await anonymous.PostAsync("/hubs/dispatch/negotiate?negotiateVersion=1", null))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        // The provider supplies the bearer token on each connection attempt, so negotiate, which
        // refuses anonymous callers, accepts this client.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(Host.BaseUrl + "/hubs/dispatch", o => o.AccessTokenProvider = () => Task.FromResult<string?>(RunningHost.Token))
            .Build();
        await hub.StartAsync();
        // Each dispatch passes the per-message authorization, whose default policy is "Authenticated".
        await hub.InvokeAsync("Dispatch", "webhook-registration-changed", JsonSerializer.SerializeToElement(new { sourceId = "s" }));
        // The unknown message type comes back to the client as a HubException, and the test checks
        // its message.
        var unknown = await Assert.ThrowsAsync<HubException>(() =>
            hub.InvokeAsync("Dispatch", "no-such-type", JsonSerializer.SerializeToElement(new { })));
        Assert.Contains("Unknown message type", unknown.Message);
        // An acknowledgement for a delivery this server does not hold is accepted and ignored.
        await hub.InvokeAsync("Ack", "no-such-delivery");
    }
}
