/*
 * Tests LifecycleFireCommandTool, the MCP command that fires a lifecycle transition. It looks up
 * the scheme in the store, parses the optional JSON form input, and fires through a
 * WorkflowBackedLifecycleEngine as the calling tenant's user. On success it returns the scheme,
 * version, entity, transition and both states. The refusal cases check that the status column is
 * left untouched.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;
using ValraVan.Lifecycle.WorkflowBridge;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.Tests.Workflow.Application;

namespace ValraVan.Tests.MCP.Commands;

public class LifecycleFireCommandTests
{
    /// <summary>
    /// Scheme "order" has a single move from draft to the terminal submitted, with no guard and no
    /// form.
    /// </summary>
    private static readonly LifecycleScheme Scheme = new("order", 1, "orders",
        [new("draft", "Draft", true, false, []), new("submitted", "Submitted", false, true, [])],
        [new("submit", "submit", "draft", "submitted", null, [])]);

    /// <summary>
    /// Builds a real engine over the harness pieces, with Adapters exposing the harness status
    /// adapter; the tenant defaults to t1.
    /// </summary>
    private static LifecycleFireCommandTool Tool(WorkflowHarness h, string? tenant = "t1") => new(
        new WorkflowBackedLifecycleEngine(h.Engine, h.Cases(), new Adapters(h.Adapters)),
        new CodeLifecycleSchemeStore([Scheme]), McpCaller.Identity, McpCaller.Http(tenant),
        NullLogger<LifecycleFireCommandTool>.Instance);

    [Fact]
    public async Task Fire_moves_the_entity_through_the_case_engine_as_the_caller()
    {
        await using var h = new WorkflowHarness();
        // The column starts at draft, the scheme's initial state.
        h.Adapters.Written.Add("draft");

        var fired = await Tool(h).HandleAsync(new LifecycleFireRequest("order", "42", "submit"));

        Assert.Equal(new LifecycleFireResponse("order", 1, "42", "submit", "draft", "submitted"), fired.Value);
        Assert.Equal("submitted", h.Adapters.Written[^1]);
        // The case key carries the caller's tenant t1 and the scheme id order.
        Assert.Equal("submitted", Assert.Single((await h.LoadAsync("case:t1:order:42")).Marking).Node);
    }

    [Theory]
    [InlineData("t1", "nope", "submit", null, "lifecycle_scheme_not_found")]
    [InlineData("t1", "order", "submit", "[1]", "invalid_input")]
    [InlineData("t1", "order", "submit", "{\"note\":\"x\"}", "lifecycle_form_invalid")]
    [InlineData("t1", "order", "approve", null, "lifecycle_illegal_transition")]
    [InlineData(null, "order", "submit", null, "no_tenant")]
    public async Task A_refused_fire_leaves_the_entity_where_it_was(string? tenant, string scheme, string transition, string? form, string code)
    {
        await using var h = new WorkflowHarness();
        h.Adapters.Written.Add("draft");

        var fired = await Tool(h, tenant).HandleAsync(new LifecycleFireRequest(scheme, "42", transition, FormInput: form));

        Assert.Equal(code, fired.Error!.Code);
        // Written still holds only the seed, so no projection took place.
        Assert.Equal(["draft"], h.Adapters.Written);
    }

    /// <summary>The harness's status adapter seen as the lifecycle adapter of the <c>orders</c> key.</summary>
    private sealed class Adapters(StatusAdapters inner) : IEntityLifecycleAdapterRegistry, IEntityLifecycleAdapter
    {
        public string AdapterKey => inner.AdapterKey;
        public IReadOnlyList<string> StateVocabulary => inner.StateVocabulary;
        public DriftPolicy DriftPolicy => inner.DriftPolicy;
        /// <summary>
        /// Resolve returns this for any key, while TryResolve succeeds only for the wrapped
        /// adapter's key.
        /// </summary>
        public IEntityLifecycleAdapter Resolve(string adapterKey) => this;
        public bool TryResolve(string adapterKey, out IEntityLifecycleAdapter? adapter) => (adapter = adapterKey == AdapterKey ? this : null) is not null;
        public bool IsFieldEditable(string currentStateId, string field, LifecycleScheme scheme) => false;
        public Task<string> ReadStateAsync(EntityRef entity, CancellationToken ct = default) => inner.ReadStateAsync(entity, ct);
        public Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default) => inner.ApplyStateChangeAsync(entity, targetStateId, ct);
        public Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default) => inner.SetFieldAsync(entity, field, value, ct);
    }
}
