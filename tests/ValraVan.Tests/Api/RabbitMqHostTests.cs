using System.Text.Json;

namespace ValraVan.Tests.Api;

/// <summary>
/// The host with the RabbitMQ transport selected, on the broker this machine runs (127.0.0.1:5672,
/// guest/guest): the events of a started workflow travel through the broker to the read-model
/// projection's subscription, and the case shows in the list it builds.
/// </summary>
public class RabbitMqHostTests
{
    [Fact]
    public async Task A_workflow_event_reaches_its_subscriber_through_the_broker()
    {
        await using var host = await RunningHost.StartAsync(new Dictionary<string, string?>
        {
            ["Messaging:Transport"] = "rabbitmq",
            ["RabbitMQ:HostName"] = "127.0.0.1",
            ["RabbitMQ:EventExchange"] = "i19b-events",
            ["RabbitMQ:CommandExchange"] = "i19b-commands",
            ["RabbitMQ:DeadLetterExchange"] = "i19b-deadletter",
        });
        await host.WaitForLogAsync("WorkflowReadModelProjection subscribed");

        var key = "i19b.rabbit." + Guid.NewGuid().ToString("N")[..8];
        var definition = JsonSerializer.Serialize(new
        {
            key, version = 1, participants = Array.Empty<object>(), vars = Array.Empty<object>(),
            nodes = new[]
            {
                new { id = "Open", mapsToStatus = (string?)null, grants = Array.Empty<object>(), terminal = false },
                new { id = "Done", mapsToStatus = (string?)null, grants = Array.Empty<object>(), terminal = true },
            },
            transitions = new[] { new { id = "t1", name = "finish", fromNodeId = "Open", toNodeId = "Done", guard = (string?)null, effects = Array.Empty<object>() } },
            initialNodeId = "Open",
        });
        await host.CallToolOkAsync("process_definition_publish", new { definitionJson = definition });
        var started = await host.CallToolAsync("workflow_start", new { definitionKey = key, subject = "doc-1" });
        var caseId = started.GetProperty("data").GetProperty("workflowId").GetString();

        // Only the projection, fed by WorkflowStarted off the bus, writes the list's rows.
        var cases = await host.UntilAsync("the case in the read model", async () =>
        {
            var listed = (await host.CallToolAsync("workflow_list", new { definitionKey = key })).GetProperty("data").GetProperty("cases");
            return listed.GetArrayLength() == 1 ? listed : (JsonElement?)null;
        });
        Assert.Equal(caseId, cases[0].GetProperty("workflowId").GetString());
        Assert.Contains("RabbitMQ topology initialized: i19b-commands, i19b-events", host.Log);
    }
}
