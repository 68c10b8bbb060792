/*
 * Feeds manifest operations through ActionCatalog into PluginManifestToolPopulator, which fills an
 * InMemoryMcpToolRegistry. The tests then call the static PluginToolHandlers with request contexts
 * whose services share that registry and the Plugins recorder. An operation with a manifest
 * category becomes a tool with that category's schema, and another operation the plugin knows gets
 * an open schema. An operation whose plugin has no manifest, or whose name is empty, is dropped.
 * Calls must carry the caller's user, tenant and channel, and every refusal must come back as an
 * error result or an exception, never as a success.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Application.Actions;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Standalone;
using ValraVan.MCP.Tools.PluginToolBridge;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;
using ValraVan.Tests.Application;

namespace ValraVan.Tests.MCP.Tools;

public class PluginToolBridgeTests
{
    /// <summary>
    /// The schema requires a body string, and the comment tool must expose it as its input schema.
    /// </summary>
    private static readonly JsonElement CommentSchema = JsonDocument.Parse(
        """{"type":"object","properties":{"body":{"type":"string"}},"required":["body"]}""").RootElement;

    private readonly Plugins _plugins = new();
    private readonly InMemoryMcpToolRegistry _tools = new();

    /// <summary>
    /// Starting and stopping the hosted populator runs one population pass over the given
    /// plugin-and-operation pairs.
    /// </summary>
    private async Task PopulateAsync(params (string, string)[] manifestOps)
    {
        var catalog = new ActionCatalog([new ManifestActionProvider(PortFake.Of<IPluginManifestOps>(new Ops(manifestOps)))]);
        var populator = new PluginManifestToolPopulator(PortFake.Of<IPluginRegistry>(_plugins), PortFake.Of<IPluginLoader>(new Loader()),
            _tools, catalog, NullLogger<PluginManifestToolPopulator>.Instance);
        await populator.StartAsync(CancellationToken.None);
        await populator.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Plugin_catalog_operations_become_typed_or_permissive_mcp_tools()
    {
        // Of the four pairs, two become tools. The comment operation takes the manifest's
        // description and schema. The search operation, under a differently cased plugin name,
        // gets an open schema and a "[plugin] operation" description. The plugin with no manifest
        // and the empty operation are skipped.
        await PopulateAsync(("github", "comment"), ("GitHub", "search"), ("ghost", "run"), ("github", ""));

        Assert.Equal(new[] { "github_comment", "GitHub_search" }, _tools.List().Select(t => t.Name));
        // Lookup ignores case, while listed names keep the case they were given.
        var comment = _tools.TryGet("GITHUB_COMMENT")!;
        Assert.Equal(("Post a comment", PluginOperation.Create, "comment"), (comment.Description, comment.Operation, comment.OperationCategory));
        Assert.Equal("body", comment.InputSchema["required"]![0]!.GetValue<string>());
        var search = _tools.TryGet("github_search")!;
        Assert.Equal((PluginOperation.Search, true), (search.Operation, search.InputSchema["additionalProperties"]!.GetValue<bool>()));
        Assert.StartsWith("[GitHub] search", search.Description);
    }

    [Fact]
    public async Task A_call_to_a_registered_tool_is_dispatched_to_its_plugin_under_the_callers_scope()
    {
        await PopulateAsync(("github", "comment"));

        var result = await PluginToolHandlers.CallAsync(Call("github_comment", """{"body":"LGTM"}"""), CancellationToken.None);

        Assert.False(result.IsError);
        Assert.Contains("\"success\":true", ((TextContentBlock)result.Content[0]).Text);
        var (plugin, request) = Assert.Single(_plugins.Calls);
        Assert.Equal(("github", PluginOperation.Create, "comment"), (plugin, request.Operation, request.OperationString));
        Assert.Equal("LGTM", request.Parameters!.RootElement.GetProperty("body").GetString());
        // The scope comes from the sub and tenant_id claims; the channel is Agent and no project
        // is set.
        Assert.Equal(("u1", "t1", CallerChannel.Agent), (request.Context.UserId, request.Context.TenantId, request.Context.CallerChannel));
        Assert.Null(request.Context.ProjectId);
    }

    [Fact]
    public async Task Unknown_tools_refusals_and_anonymous_callers_do_not_reach_a_plugin_as_success()
    {
        await PopulateAsync(("github", "comment"));

        // An unknown name gives an error result whose text names the tool.
        var unknown = await PluginToolHandlers.CallAsync(Call("jira_comment", "{}"), CancellationToken.None);
        Assert.True(unknown.IsError);
        Assert.Contains("jira_comment", ((TextContentBlock)unknown.Content[0]).Text);

        // A consent exception thrown by the plugin must become an error result that carries its
        // code.
        _plugins.Refuse = new PluginConsentException("github", "comment", "CONSENT_REQUIRED", "ask the user first");
        var refused = await PluginToolHandlers.CallAsync(Call("github_comment", "{}"), CancellationToken.None);
        Assert.True(refused.IsError);
        Assert.Contains("CONSENT_REQUIRED", ((TextContentBlock)refused.Content[0]).Text);

        // An anonymous call throws UnauthorizedAccessException, and an anonymous list returns no
        // tools at all.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            PluginToolHandlers.CallAsync(Call("github_comment", "{}", signedIn: false), CancellationToken.None).AsTask());
        var listed = await PluginToolHandlers.ListAsync(
            new RequestContext<ListToolsRequestParams>(Server, new JsonRpcRequest { Method = "tools/list" }, new ListToolsRequestParams())
            { Services = Services(signedIn: false) }, CancellationToken.None);
        Assert.Empty(listed.Tools);
    }

    /// <summary>
    /// This server on null streams exists only so that RequestContext can be constructed.
    /// </summary>
    private static readonly McpServer Server = McpServer.Create(
        new StreamServerTransport(Stream.Null, Stream.Null), new McpServerOptions());

    private RequestContext<CallToolRequestParams> Call(string tool, string args, bool signedIn = true) => new(
        Server, new JsonRpcRequest { Method = "tools/call" },
        new CallToolRequestParams { Name = tool, Arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(args) })
    { Services = Services(signedIn) };

    private IServiceProvider Services(bool signedIn)
    {
        // A null authentication type leaves the identity unauthenticated with the same claims, so
        // signedIn is the only difference between the cases.
        var claims = new ClaimsIdentity([new Claim("sub", "u1"), new Claim("tenant_id", "t1")], signedIn ? "mcp" : null);
        return new ServiceCollection()
            .AddSingleton<IMcpToolRegistry>(_tools)
            .AddSingleton(PortFake.Of<IPluginRegistry>(_plugins))
            .AddSingleton<IIdentityProvider>(new StandaloneIdentityProvider(new StandalonePrincipalOptions()))
            .AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(claims) } })
            .BuildServiceProvider();
    }

    public sealed class Ops((string, string)[] ops)
    {
        public IEnumerable<(string, string)> All() => ops;
    }

    public sealed class Plugins
    {
        public readonly List<(string, PluginRequest)> Calls = new();
        public Exception? Refuse;

        public IReadOnlyList<PluginMetadata> GetPlugins() =>
        [
            new PluginMetadata
            {
                // The plugin lists only Create and Search, the two operations the tools are
                // expected to map to.
                Name = "github", Description = "GitHub issues", Version = "1.0", Type = default,
                SupportedOperations = [PluginOperation.Create, PluginOperation.Search], DefaultScope = default,
            },
        ];

        public Task<PluginResult> ExecuteAsync(string plugin, PluginRequest request, CancellationToken ct)
        {
            // When Refuse is set, the call throws before it is recorded, so Calls stays empty.
            if (Refuse is not null) throw Refuse;
            Calls.Add((plugin, request));
            return Task.FromResult(PluginResult.Ok(JsonDocument.Parse("""{"id":7}"""), plugin, request.Operation, TimeSpan.Zero));
        }
    }

    public sealed class Loader
    {
#pragma warning disable CS0067 // subscribed to by the populator, never raised here
        public event EventHandler<PluginLoaderChangedEventArgs>? PluginsChanged;
#pragma warning restore CS0067

        /// <summary>
        /// Only this plugin name has a manifest; every other name gets null.
        /// </summary>
        public PluginManifest? GetManifest(string name) => name != "github" ? null : new PluginManifest
        {
            Name = "github",
            Description = "GitHub issues",
            OperationCategoryDefs = [new OperationCategoryDef { Key = "comment", Description = "Post a comment", InputSchema = CommentSchema }],
        };
    }
}
