/*
 * Tests the workflow-definition page service over an in-memory store shared with the authoring
 * service. A platform copy of the order definition is published first. The tenant then publishes
 * its own copy from JSON text, which must parse and pass lint against the statuses given. The
 * tenant copy shadows the platform one until it is retired.
 */
using System.Text.Json;
using ValraVan.Api.Services;
using ValraVan.Tests.Workflow.Application;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Api.Services;

/// <summary>The workflow-definition pages: publish from JSON, the tenant-over-platform list, retire.</summary>
public sealed class ServerWorkflowDefinitionServiceTests
{
    private static readonly string[] Statuses = ["Draft", "Done"];

    /// <summary>
    /// Serialises an order definition with nodes Draft and Done and one close arc; terminal decides
    /// whether Done is a terminal node.
    /// </summary>
    private static string Json(bool terminal) => JsonSerializer.Serialize(
        Def("order", [Node("Draft"), Node("Done", terminal)], [Arc("close", "Draft", "Done")]), WorkflowSerialization.Options);

    [Fact]
    public async Task Publish_lists_over_the_platform_copy_and_retires()
    {
        var store = new MemoryDefinitionStore();
        var authoring = new WorkflowDefinitionAuthoringService(store);
        await authoring.PublishAsync(WorkflowScope.Platform, Def("order", [Node("Draft"), Node("Done", true)], [Arc("close", "Draft", "Done")]), Statuses);
        var service = new ServerWorkflowDefinitionService(store, authoring, new TestIdentity("u1", "t1"));

        Assert.True((await service.GetAsync("order"))!.IsPlatform);
        // Malformed JSON yields an error result starting with Invalid definition:, not an
        // exception.
        Assert.StartsWith("Invalid definition:", (await service.PublishAsync("{\"key\":")).Error);
        var refused = await service.PublishAsync(Json(terminal: false), Statuses);
        Assert.False(refused.Published);
        Assert.Contains(refused.LintFindings, f => f.StartsWith("Error:no-terminal:"));

        // Without a statuses list, the lint reports maps-to-status-unknown, so node ids are
        // checked against the statuses passed with the publish.
        Assert.Contains((await service.PublishAsync(Json(terminal: true))).LintFindings, f => f.StartsWith("Error:maps-to-status-unknown:"));
        var published = await service.PublishAsync(Json(terminal: true), Statuses);
        Assert.Equal((true, 1, null), (published.Published, published.Version, published.Error));
        var row = Assert.Single(await service.ListAsync());
        // One row per key: the tenant's copy, not marked as platform and with
        // ShadowedByTenantVersion set, with 2 nodes and 1 transition.
        Assert.Equal(("order", false, true, 2, 1), (row.Key, row.IsPlatform, row.ShadowedByTenantVersion, row.Nodes, row.Transitions));
        var detail = await service.GetAsync("order");
        Assert.Equal(("Draft", true), (detail!.InitialNodeId, detail.Nodes.Single(n => n.Id == "Done").Terminal));

        // Retiring the tenant copy brings the platform copy back into the list.
        Assert.True((await service.RetireAsync("order")).Retired);
        Assert.True(Assert.Single(await service.ListAsync()).IsPlatform);
    }
}
