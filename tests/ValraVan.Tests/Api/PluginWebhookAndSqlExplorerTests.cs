using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Plugin.SqlExplorer.UI;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Services;

namespace ValraVan.Tests.Api;

/// <summary>
/// Plugin jobs through the running host: SQL Explorer against this machine's PostgreSQL (loopback
/// allowed by the operator setting) with its knowledge bag, and signed GitHub and Linear webhooks
/// delivered to their plugins' handlers and on into the inbox.
/// </summary>
public sealed class PluginWebhookAndSqlExplorerTests(PluginWebhookAndSqlExplorerTests.Fixture fixture)
    : IClassFixture<PluginWebhookAndSqlExplorerTests.Fixture>
{
    private readonly RunningHost _host = fixture.Host;

    [Fact]
    public async Task Sql_explorer_adds_the_local_postgres_queries_it_and_keeps_a_bag_entry()
    {
        await _host.CallToolOkAsync("sql-explorer_db_add_connection", new
        {
            connection = "local", provider = "postgres", connectionString = HostDatabase.Server,
        });

        var row = (await _host.CallToolAsync("sql-explorer_db_query", new
        {
            connection = "local", sql = "SELECT 42 AS n, 'bolt'::text AS s, true AS b, 1.5::numeric AS d, DATE '2024-09-01' AS day",
        })).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((42, "bolt", true, 1.5m, "2024-09-01"), (row.GetProperty("n").GetInt32(), row.GetProperty("s").GetString(),
            row.GetProperty("b").GetBoolean(), row.GetProperty("d").GetDecimal(), row.GetProperty("day").GetString()));

        var saved = await _host.CallToolAsync("sql-explorer_knowledge_bag_save", new
        {
            name = "schemas", purpose = "list the schemas of a database", sql = "SELECT nspname FROM pg_namespace", connection = "local",
        });
        var id = saved.GetProperty("item").GetProperty("savedId").GetString();
        // The workbench test saves entries for the same user on this host: pick this one by its id.
        var listed = await _host.CallToolAsync("sql-explorer_knowledge_bag_list", new { query = "which schemas exist" });
        Assert.Contains(listed.GetProperty("items").EnumerateArray(),
            e => e.GetProperty("id").GetString() == id && e.GetProperty("sql").GetString() == "SELECT nspname FROM pg_namespace");
    }

    [Fact]
    public async Task The_query_workbenchs_save_to_knowledge_keeps_an_entry_the_bag_lists()
    {
        var connection = "ui-" + Guid.NewGuid().ToString("N")[..8];
        await _host.CallToolOkAsync("sql-explorer_db_add_connection", new { connection, provider = "postgres", connectionString = HostDatabase.Server });
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.AddAuthorization();
        ui.Services.AddSingleton(new GfToastService());
        ui.Services.AddSingleton(Fake<IAppConfiguration>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiConsentTokenService>.Create().Object);
        ui.Services.AddSingleton(new GfLocalizer(Fake<ILanguageContext>.Create().Object));
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("local-user", "local"));
        ui.Services.AddSingleton<IPluginPageDataService>(new HostPluginData(_host));

        var page = ui.Render<QueryWorkbench>();
        page.Find("select").Change(connection);
        page.Find("textarea").Input("SELECT nspname FROM pg_namespace");
        page.FindAll("button").Single(b => b.TextContent.Contains("Save to knowledge")).Click();
        page.Find("input[placeholder^='What does this query answer']").Change("Which schemas " + connection + " has");
        page.Find("input[placeholder^='tags']").Change("catalog, schemas");
        page.FindAll("button").Single(b => b.TextContent == "Save").Click();

        Assert.Contains(page.FindAll("tbody tr"), r =>
            r.TextContent.Contains("Which schemas " + connection + " has") && r.TextContent.Contains("""["catalog","schemas"]"""));
    }

    /// <summary>
    /// The pages' data service answered by the running host: an operation is the plugin's MCP tool,
    /// its text parameters sent as they are, and the item (else the items) is the page's data. Each
    /// call is answered before it returns, so every step of the page has finished loading. A failed
    /// fetch throws, as the host's own service does.
    /// </summary>
    private sealed class HostPluginData(RunningHost host) : IPluginPageDataService
    {
        public Task<JsonDocument?> FetchAsync(string pluginName, string operationName, UiScopeContext scope,
            Dictionary<string, string>? parameters = null, CancellationToken ct = default)
        {
            var result = Execute(pluginName, operationName, parameters);
            if (!result.Success) throw new PluginOperationFailedException(pluginName, operationName, result.Error!, result.ErrorCode);
            return Task.FromResult(result.Data);
        }

        public Task<PluginPageResult> ExecuteAsync(string pluginName, string operationName, UiScopeContext scope,
            Dictionary<string, string>? parameters = null, string? consentToken = null, string? correlationId = null, CancellationToken ct = default) =>
            Task.FromResult(Execute(pluginName, operationName, parameters));

        private PluginPageResult Execute(string plugin, string operation, Dictionary<string, string>? parameters)
        {
            var kind = operation.StartsWith("bag_", StringComparison.Ordinal) ? "knowledge" : "db";
            var result = Task.Run(() => host.CallToolAsync($"{plugin}_{kind}_{operation}", parameters ?? [])).GetAwaiter().GetResult();
            if (!result.GetProperty("success").GetBoolean())
                return PluginPageResult.Fail(result.GetProperty("error").GetString()!, result.GetProperty("errorCode").GetString());
            var data = result.GetProperty("item").ValueKind == JsonValueKind.Null ? result.GetProperty("items") : result.GetProperty("item");
            return PluginPageResult.Ok(JsonDocument.Parse(data.GetRawText()));
        }
    }

    [Fact]
    public async Task A_signed_github_issue_event_reaches_the_github_handler_and_shows_in_the_inbox()
    {
        await RegisterAsync("gh-acme", "github", "X-Hub-Signature-256", "X-GitHub-Delivery");
        var body = """{"action":"opened","issue":{"number":7,"title":"Login page crashes"},"repository":{"full_name":"acme/web"},"sender":{"login":"ann"}}""";

        using var response = await DeliverAsync("gh-acme", body, ("X-Hub-Signature-256", "sha256=" + Sign(body)),
            ("X-GitHub-Event", "issues"), ("X-GitHub-Delivery", Guid.NewGuid().ToString()));

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        await _host.WaitForLogAsync("GitHub webhook issues → github:issue:acme/web#7");
        Assert.Contains(("[acme/web] Issue #7 opened: Login page crashes", "github:issue:acme/web#7"), await InboxAsync());
    }

    [Fact]
    public async Task A_signed_linear_issue_event_reaches_the_linear_handler_and_shows_in_the_inbox()
    {
        await RegisterAsync("linear", "linear", "Linear-Signature", "Linear-Delivery");
        var body = """{"action":"create","type":"Issue","data":{"identifier":"ENG-42","title":"Checkout is slow","state":{"name":"Todo"},"team":{"key":"ENG"}}}""";

        using var response = await DeliverAsync("linear", body, ("Linear-Signature", Sign(body)), ("Linear-Delivery", Guid.NewGuid().ToString()));

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        await _host.WaitForLogAsync("Linear webhook Issue/create → aggregate linear:issue:ENG-42");
        Assert.Contains(("[Linear] ENG-42 created: Checkout is slow", "linear:issue:ENG-42"), await InboxAsync());
    }

    [Fact]
    public async Task A_delivery_with_a_wrong_signature_or_to_an_unknown_source_is_refused()
    {
        await RegisterAsync("gh-refuse", "github", "X-Hub-Signature-256", "X-GitHub-Delivery");

        using var forged = await DeliverAsync("gh-refuse", "{}", ("X-Hub-Signature-256", "sha256=" + Sign("{ }")));
        using var unsigned = await DeliverAsync("gh-refuse", "{}");
        using var unknown = await DeliverAsync("nowhere", "{}", ("X-Hub-Signature-256", "sha256=" + Sign("{}")));

        Assert.Equal((HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized, HttpStatusCode.NotFound),
            (forged.StatusCode, unsigned.StatusCode, unknown.StatusCode));
    }

    private const string Secret = "webhook-secret";

    private static string Sign(string body) => WebhookControllerTests.Sign(body, Secret).ToLowerInvariant();

    private async Task RegisterAsync(string sourceId, string plugin, string signatureHeader, string deliveryIdHeader)
    {
        using var created = await _host.Http.PostAsJsonAsync("/api/webhooks/registrations", new
        {
            sourceId, displayName = sourceId, pluginKey = plugin, tenantId = "acme", secret = Secret,
            algorithm = "hmac-sha256", signatureHeader, deliveryIdHeader, isActive = true,
        });
        created.EnsureSuccessStatusCode();
    }

    /// <summary>Posts as the provider does: no bearer token, only the source's own signature headers.</summary>
    private async Task<HttpResponseMessage> DeliverAsync(string sourceId, string body, params (string Name, string Value)[] headers)
    {
        await _host.WaitForLogAsync("Subscribed to WebhookEvent");
        using var http = _host.Anonymous();
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/webhook/" + sourceId)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        return await http.SendAsync(request);
    }

    /// <summary>Title and thread (the aggregate key the inbox page acts on) of each listed item.</summary>
    private async Task<List<(string?, string?)>> InboxAsync() =>
        (await _host.Http.GetFromJsonAsync<JsonElement>("/api/inbox?pageSize=100")).GetProperty("items").EnumerateArray()
            .Select(i => (i.GetProperty("title").GetString(), i.GetProperty("aggregateKey").GetString())).ToList();

    public sealed class Fixture : HostFixture
    {
        protected override Dictionary<string, string?> Settings => new() { ["Plugins:SqlExplorer:Ssrf:AllowLoopback"] = "true" };
    }
}
