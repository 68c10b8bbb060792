/*
 * Tests publishing and retiring definitions through the authoring service on the JSON-backed
 * memory store. An error finding blocks storage entirely. A tenant copy of a platform definition
 * is stored with a shadowing finding. Retiring appends a retired version, which brings the
 * platform definition back into view, and retiring again reports not-found.
 */
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Application;

public class WorkflowDefinitionAuthoringTests
{
    /// <summary>
    /// The node ids Order uses, passed with each publish.
    /// </summary>
    private static readonly string[] Vocabulary = ["Draft", "Open", "Done"];

    private static WorkflowDefinition Order(bool terminal = true) =>
        Def("order", [Node("Draft"), Node("Open"), Node("Done", terminal)], [Arc("go", "Draft", "Open"), Arc("close", "Open", "Done")]);

    [Fact]
    public async Task A_definition_with_error_findings_is_not_stored()
    {
        var store = new MemoryDefinitionStore();

        // With "Done" non-terminal the definition has no terminal node, so linting reports
        // "no-terminal". Publish returns version 0 and stores nothing.
        var result = await new WorkflowDefinitionAuthoringService(store).PublishAsync("t1", Order(terminal: false), Vocabulary);

        Assert.Equal((false, 0), (result.Published, result.Version));
        Assert.Contains(result.Findings, f => f is { Severity: LintSeverity.Error, Code: "no-terminal" });
        Assert.Null(await store.GetLatestAsync("t1", "order"));
    }

    [Fact]
    public async Task A_tenant_copy_shadows_the_platform_definition_until_retired()
    {
        var store = new MemoryDefinitionStore();
        var authoring = new WorkflowDefinitionAuthoringService(store);
        await authoring.PublishAsync(WorkflowScope.Platform, Order(), Vocabulary);

        var published = await authoring.PublishAsync("t1", Order(), Vocabulary);

        Assert.Equal((true, 1), (published.Published, published.Version));
        Assert.Equal("shadows-platform-definition", Assert.Single(published.Findings).Code);
        var visible = await store.GetVisibleAsync("t1", "order");
        Assert.Equal((false, true), (visible!.IsPlatform, visible.ShadowedByTenantVersion));

        var retired = await authoring.RetireAsync("t1", "order");
        // Retiring appends version 2 marked retired rather than deleting version 1.
        Assert.Equal((true, 2), (retired.Published, retired.Version));
        Assert.True((await store.GetVisibleAsync("t1", "order"))!.IsPlatform);
        // After the retirement nothing is visible for the tenant, so a second retire finds
        // nothing.
        Assert.Equal("not-found", Assert.Single((await authoring.RetireAsync("t1", "order")).Findings).Code);
    }
}
