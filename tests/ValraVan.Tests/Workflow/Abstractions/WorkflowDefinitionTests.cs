/*
 * Tests how workflow definitions bind from authored JSON and how the store decides which
 * definition a caller sees. The first test deserialises web-style camelCase JSON with enum names
 * as strings and checks the defaults for omitted effect fields and the exact-case node lookup. The
 * theory fills an in-memory store with tenant and platform rows and reads through the visibility
 * calls. It checks that a tenant row wins and is marked as shadowing the platform row, and that an
 * unknown key yields null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Tests.Workflow.Abstractions;

public class WorkflowDefinitionTests
{
    /// <summary>
    /// A minimal valid definition with version 1, a non-terminal "start", a terminal "done" and one
    /// "go" transition between them.
    /// </summary>
    private static WorkflowDefinition Def(string key) =>
        new(key, 1, [], [], [new WorkflowNode("start", null, [], false), new WorkflowNode("done", "Done", [], true)],
            [new WorkflowTransition("go", "Go", "start", "done", null, [])], "start");

    [Fact]
    public void Authored_json_binds_and_node_lookup_is_strict()
    {
        // Web defaults give camelCase, case-insensitive property names. The string enum converter
        // lets "Gateway" and "Fork" bind to their enum values.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        const string json = """
            {"key":"order","version":2,"participants":[],"vars":[{"name":"amount","type":"number"}],
             "nodes":[{"id":"start","grants":[],"terminal":false},
                      {"id":"fork","grants":[],"terminal":false,"kind":"Gateway","gateway":{"type":"Fork","pairId":"join"}}],
             "transitions":[{"id":"t","name":"T","fromNodeId":"start","toNodeId":"fork",
                "effects":[{"id":"e","kind":"PluginOp","pluginName":"crm","operationName":"close","parameters":{"a":"1"},
                            "suspendTimeout":"01:00:00"}]}],
             "initialNodeId":"start"}
            """;

        var def = JsonSerializer.Deserialize<WorkflowDefinition>(json, options)!;

        Assert.True(def.Node("fork").IsGateway);
        Assert.Equal("join", def.Node("fork").Gateway!.PairId);
        var effect = Assert.Single(Assert.Single(def.Transitions).Effects);
        // The JSON effect names no orphanPolicy and no actionId, so they bind to Block and an
        // empty string. "01:00:00" binds as one hour.
        Assert.Equal((WorkflowOrphanPolicy.Block, "", TimeSpan.FromHours(1)), (effect.OrphanPolicy, effect.ActionId, effect.SuspendTimeout));
        // The lookup is exact about case: "Start" misses the "start" node and throws rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(() => def.Node("Start"));
    }

    /// <summary>
    /// Columns are the caller, whether the tenant row exists, whether the platform row exists, the
    /// expected IsPlatform and the expected ShadowedByTenantVersion. With both rows, acme gets its
    /// own copy flagged as shadowing. With only the platform row it gets the platform copy
    /// unflagged. When the platform itself calls, the test expects its row not to be flagged as
    /// platform.
    /// </summary>
    [Theory]
    [InlineData("acme", true, true, false, true)]
    [InlineData("acme", false, true, true, false)]
    [InlineData("acme", true, false, false, false)]
    [InlineData(WorkflowScope.Platform, false, true, false, false)]
    public async Task Tenant_version_shadows_the_platform_one(string caller, bool tenantHas, bool platformHas, bool expectPlatform, bool expectShadows)
    {
        var store = new Store();
        if (tenantHas) store.Rows[("acme", "order")] = Def("order");
        if (platformHas) store.Rows[(WorkflowScope.Platform, "order")] = Def("order");

        // Store defines neither of these calls, so the visibility rules under test come from the
        // interface side and work through Store's lookups.
        var one = await store.GetVisibleAsync(caller, "order");
        var all = await store.ListVisibleAsync(caller);

        Assert.NotNull(one);
        Assert.Equal((expectPlatform, expectShadows), (one.IsPlatform, one.ShadowedByTenantVersion));
        Assert.Equal((expectPlatform, expectShadows), (Assert.Single(all).IsPlatform, all[0].ShadowedByTenantVersion));
        Assert.Null(await store.GetVisibleAsync(caller, "other"));
    }

    /// <summary>
    /// An in-memory store with one definition per (tenant, key), each reported as version 1 and not
    /// retired. Tests fill Rows directly, so appending throws.
    /// </summary>
    private sealed class Store : IWorkflowDefinitionStore
    {
        public Dictionary<(string Tenant, string Key), WorkflowDefinition> Rows { get; } = new();

        private WorkflowDefinitionVersion V(WorkflowDefinition d) => new(d, 1, false, DateTime.UnixEpoch);

        public Task<IReadOnlyList<WorkflowDefinitionVersion>> GetActiveAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<WorkflowDefinitionVersion>>(Rows.Where(r => r.Key.Tenant == tenantId).Select(r => V(r.Value)).ToList());

        public Task<WorkflowDefinitionVersion> GetLatestAsync(string tenantId, string key, CancellationToken ct = default) =>
            Task.FromResult(Rows.TryGetValue((tenantId, key), out var d) ? V(d) : null!);

        public Task<bool> AnyVersionAsync(string tenantId, string key, CancellationToken ct = default) =>
            Task.FromResult(Rows.ContainsKey((tenantId, key)));

        public Task<int> AppendVersionAsync(string tenantId, WorkflowDefinition definition, bool retired = false, CancellationToken ct = default) =>
            throw new NotSupportedException();
    }
}
