using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ValraVan.Api.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.UI;
using ValraVan.Plugin.SqlExplorer;
using ValraVan.Plugin.SqlExplorer.UI;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.PluginPages;
using ValraVan.UI.Components.PluginPages.Renderers;
using ValraVan.UI.Services;

namespace ValraVan.Tests.Api;

/// <summary>
/// Plugin jobs through the running host: SQL Explorer against this machine's PostgreSQL (loopback
/// allowed by the operator setting) with its knowledge bag, and signed GitHub and Linear webhooks
/// posted to the webhook gateway (stand-in), handed to the host over its hub and on through their
/// plugins' handlers into the inbox, a GitHub issue's thread moving the issue on the GitHub stand-in.
/// </summary>
public sealed class PluginWebhookAndSqlExplorerTests(PluginWebhookAndSqlExplorerTests.Fixture fixture)
    : IClassFixture<PluginWebhookAndSqlExplorerTests.Fixture>
{
    /// <summary>
    /// Read once from the fixture, after its InitializeAsync has replaced the host with the
    /// restarted one.
    /// </summary>
    private readonly RunningHost _host = fixture.Host;

    [Fact]
    public async Task Sql_explorer_adds_the_local_postgres_queries_it_and_keeps_a_bag_entry()
    {
        // Adds a connection named local to the host's own PostgreSQL server, a loopback address
        // that the fixture's AllowLoopback setting lets through.
        await _host.CallToolOkAsync("sql-explorer_db_add_connection", new
        {
            connection = "local", provider = "postgres", connectionString = HostDatabase.Server,
        });

        // Each @name is bound from params. d and day are cast in the SQL, so the row gives the
        // decimal 1.5 and the date back as the string 2024-09-01.
        var row = (await _host.CallToolAsync("sql-explorer_db_query", new
        {
            connection = "local", sql = "SELECT @n AS n, @s AS s, @b AS b, @d::numeric AS d, @day::date AS day",
            @params = new { n = 42, s = "bolt", b = true, d = 1.5, day = "2024-09-01" },
        })).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((42, "bolt", true, 1.5m, "2024-09-01"), (row.GetProperty("n").GetInt32(), row.GetProperty("s").GetString(),
            row.GetProperty("b").GetBoolean(), row.GetProperty("d").GetDecimal(), row.GetProperty("day").GetString()));

        var saved = await _host.CallToolAsync("sql-explorer_knowledge_bag_save", new
        {
            name = "schemas", purpose = "list the schemas of a database", sql = "SELECT nspname FROM pg_namespace", connection = "local",
        });
        // The save result nests the new entry's id under item.savedId.
        var id = saved.GetProperty("item").GetProperty("savedId").GetString();
        // The workbench test saves entries for the same user on this host: pick this one by its id.
        var listed = await _host.CallToolAsync("sql-explorer_knowledge_bag_list", new { query = "which schemas exist" });
        // The list is searched with a question rather than the entry's name, and the entry must be
        // among the results with its SQL unchanged.
        Assert.Contains(listed.GetProperty("items").EnumerateArray(),
            e => e.GetProperty("id").GetString() == id && e.GetProperty("sql").GetString() == "SELECT nspname FROM pg_namespace");
    }

    [Fact]
    public async Task The_query_workbenchs_save_to_knowledge_keeps_an_entry_the_bag_lists()
    {
        // A fresh connection name lets the select be set by value and keeps the saved question
        // apart from those of other runs.
        var connection = "ui-" + Guid.NewGuid().ToString("N")[..8];
        await _host.CallToolOkAsync("sql-explorer_db_add_connection", new { connection, provider = "postgres", connectionString = HostDatabase.Server });
        using var ui = Ui();

        var page = ui.Render<QueryWorkbench>();
        // The connection is chosen and the SQL typed before Save to knowledge is clicked; its form
        // then asks for a question and tags.
        page.Find("select").Change(connection);
        page.Find("textarea").Input("SELECT nspname FROM pg_namespace");
        // Single fails if the text matches more than one button, so the form's own Save is matched
        // below by exact text.
        page.FindAll("button").Single(b => b.TextContent.Contains("Save to knowledge")).Click();
        page.Find("input[placeholder^='What does this query answer']").Change("Which schemas " + connection + " has");
        page.Find("input[placeholder^='tags']").Change("catalog, schemas");
        page.FindAll("button").Single(b => b.TextContent == "Save").Click();

        // The tags typed as "catalog, schemas" must appear in the row as the JSON array
        // ["catalog","schemas"], next to the question.
        Assert.Contains(page.FindAll("tbody tr"), r =>
            r.TextContent.Contains("Which schemas " + connection + " has") && r.TextContent.Contains("""["catalog","schemas"]"""));
    }

    [Fact]
    public async Task The_layout_links_sql_explorers_pages()
    {
        // Plain GET of the rendered layout, without PageAsync's check for dead buttons.
        var html = await _host.Http.GetStringAsync("/apps/sql-explorer");

        Assert.Contains("href=\"/apps/sql-explorer/browse\"", html);
        Assert.Contains("href=\"/apps/sql-explorer/query\"", html);
    }

    [Fact]
    public async Task A_connection_added_from_the_connections_page_shows_connected_in_the_sidebar()
    {
        // The host's connections page must include the SQL connections section; the same page
        // definition is then rendered here under bUnit.
        Assert.Contains("SQL connections", await _host.Http.GetStringAsync("/me/connections"));
        var connection = "page-" + Guid.NewGuid().ToString("N")[..8];
        using var ui = Ui();
        // One options instance feeds both the connection manager and the plugin, and the manifest
        // is loaded from the plugin's assembly.
        var options = Options.Create(new SqlExplorerOptions());
        IPlugin plugin = new SqlExplorerPlugin(new ConnectionManager(options), options);
        ManifestLoader.TryLoadFromAssembly(plugin.GetType().Assembly, out var manifest);
        // The page service gets fakes that return this plugin and its manifest, along with the
        // test identity and bUnit's authentication provider; LoadPageAsync then yields the
        // connections page definition whose components are rendered below.
        var (data, _) = await new ServerPluginPageService(Fake<IPluginRegistry>.Create((_, _) => plugin).Object,
            Fake<IPluginLoader>.Create((_, _) => manifest).Object, new TestIdentity("local-user", "local"),
            ui.Services.GetRequiredService<AuthenticationStateProvider>(), new PluginPageVisibilityResolver(), ui.Services)
            .LoadPageAsync("sql-explorer", "connections", default);

        var page = ui.Render<PluginPageRenderer>(p => p.Add(r => r.Components, data!.PageDefinition.Components)
            .Add(r => r.PluginName, "sql-explorer").Add(r => r.Scope, new UiScopeContext { UserId = "local-user", TenantId = "local" }));
        // The first button whose text ends in Add connection opens the form. The form's submit
        // button has exactly that text, so the last exact match is clicked to submit.
        page.FindAll("button").First(b => b.TextContent.EndsWith("Add connection")).Click();
        // In the form, the first input is the name, the first select is the provider and the
        // password input holds the connection string.
        page.FindAll("input")[0].Change(connection);
        page.FindAll("select")[0].Change("postgres");
        page.Find("input[type=password]").Change(HostDatabase.Server);
        page.FindAll("button").Last(b => b.TextContent == "Add connection").Click();

        // The sidebar is rendered in the same context, so it reads connections through
        // HostPluginData from the host where the form just added one. Its status dot must carry
        // the online class.
        var sidebar = ui.Render<SqlExplorerSidebarNav>();
        Assert.Contains("online", sidebar.FindAll(".sqlx-tree-btn").Single(b => b.TextContent.Contains(connection)).QuerySelector(".status-dot")!.ClassName);
    }

    [Fact]
    public async Task The_preview_tab_shows_a_postgres_tables_rows()
    {
        // A database of its own holds the table, so the preview can show only these two rows.
        await using var db = await HostDatabase.CreateAsync();
        await db.CountAsync("CREATE TABLE tools (name text)");
        await db.CountAsync("INSERT INTO tools VALUES ($1), ($2)", "anvil", "chisel");
        var connection = "preview-" + Guid.NewGuid().ToString("N")[..8];
        await _host.CallToolOkAsync("sql-explorer_db_add_connection", new { connection, provider = "postgres", connectionString = db.ConnectionString });
        using var ui = Ui();
        // The URL is set before rendering, so Explorer opens on the connection, object type,
        // schema and table name taken from the query string.
        ui.Services.GetRequiredService<NavigationManager>().NavigateTo($"/apps/sql-explorer/browse?conn={connection}&type=tables&schema=public&name=tools");

        var page = ui.Render<Explorer>();
        page.FindAll("button.tab").Single(b => b.TextContent == "Preview").Click();

        // With one text column, each td holds one row's value, and the cells must appear in the
        // order the values were inserted: anvil, chisel.
        Assert.Equal(["anvil", "chisel"], page.FindAll("tbody td").Select(td => td.TextContent.Trim()));
    }

    /// <summary>The plugin pages' services, their data answered by the running host.</summary>
    private BunitContext Ui()
    {
        // Loose JS interop returns default results for JavaScript calls that no test set up,
        // instead of failing the render.
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // Adds bUnit's test authorization so that components needing an authentication state can
        // render.
        ui.AddAuthorization();
        ui.Services.AddSingleton(new GfToastService());
        ui.Services.AddSingleton(Fake<IAppConfiguration>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiConsentTokenService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiEdgeLocationService>.Create().Object);
        ui.Services.AddSingleton(new GfLocalizer(Fake<ILanguageContext>.Create().Object));
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("local-user", "local"));
        // Every data call from the pages goes to the running host.
        ui.Services.AddSingleton<IPluginPageDataService>(new HostPluginData(_host));
        // Maps each page component model (grid, detail or dialog) to the renderer component that
        // draws it.
        var renderers = new PluginComponentRegistry();
        renderers.Register(typeof(UiGridComponent), typeof(GridRenderer));
        renderers.Register(typeof(UiDetailComponent), typeof(DetailRenderer));
        renderers.Register(typeof(UiDialogComponent), typeof(DialogRenderer));
        ui.Services.AddSingleton<IPluginComponentRegistry>(renderers);
        return ui;
    }

    /// <summary>
    /// The pages' data service answered by the running host: an operation is the plugin's MCP tool,
    /// its text parameters sent as they are, and the item (else the items) is the page's data. Each
    /// call is answered before it returns, so every step of the page has finished loading. A failed
    /// fetch throws, as the host's own service does.
    /// </summary>
    private sealed class HostPluginData(RunningHost host) : IPluginPageDataService
    {
        /// <summary>
        /// Unlike ExecuteAsync, this throws on failure, carrying the tool's error message and error
        /// code; on success the returned task is already complete.
        /// </summary>
        public Task<JsonDocument?> FetchAsync(string pluginName, string operationName, UiScopeContext scope,
            Dictionary<string, string>? parameters = null, CancellationToken ct = default)
        {
            var result = Execute(pluginName, operationName, parameters);
            if (!result.Success) throw new PluginOperationFailedException(pluginName, operationName, result.Error!, result.ErrorCode);
            return Task.FromResult(result.Data);
        }

        /// <summary>
        /// A failure comes back as a failed PluginPageResult instead of an exception.
        /// </summary>
        public Task<PluginPageResult> ExecuteAsync(string pluginName, string operationName, UiScopeContext scope,
            Dictionary<string, string>? parameters = null, string? consentToken = null, string? correlationId = null, CancellationToken ct = default) =>
            Task.FromResult(Execute(pluginName, operationName, parameters));

        /// <summary>
        /// Runs the page operation as the plugin's MCP tool and turns the tool's answer into a page
        /// result.
        /// </summary>
        private PluginPageResult Execute(string plugin, string operation, Dictionary<string, string>? parameters)
        {
            // The tool name is built from the plugin, a kind and the operation. For the plugin
            // sql-explorer, query gives sql-explorer_db_query, and bag_save gives
            // sql-explorer_knowledge_bag_save.
            var kind = operation.StartsWith("bag_", StringComparison.Ordinal) ? "knowledge" : "db";
            // Task.Run moves the host call off the caller's context and GetResult blocks until it
            // finishes, so both wrappers hand back completed tasks. Null parameters become an
            // empty dictionary.
            var result = Task.Run(() => host.CallToolAsync($"{plugin}_{kind}_{operation}", parameters ?? [])).GetAwaiter().GetResult();
            if (!result.GetProperty("success").GetBoolean())
                return PluginPageResult.Fail(result.GetProperty("error").GetString()!, result.GetProperty("errorCode").GetString());
            // A null item marks a list result, so items is used instead. The chosen element is
            // parsed again from its raw text into a new JsonDocument.
            var data = result.GetProperty("item").ValueKind == JsonValueKind.Null ? result.GetProperty("items") : result.GetProperty("item");
            return PluginPageResult.Ok(JsonDocument.Parse(data.GetRawText()));
        }
    }

    [Fact]
    public async Task A_signed_github_issue_event_reaches_the_github_handler_and_shows_in_the_inbox()
    {
        var body = """{"action":"opened","issue":{"number":7,"title":"Login page crashes"},"repository":{"full_name":"acme/web"},"sender":{"login":"ann"}}""";

        // The gateway must answer 202 Accepted to a correctly signed delivery.
        Assert.Equal(HttpStatusCode.Accepted, await GitHubIssueAsync(body));
        // The log line shows that the GitHub handler mapped the issues event to the aggregate key
        // github:issue:acme/web#7.
        await _host.WaitForLogAsync("GitHub webhook issues → github:issue:acme/web#7");
        // The inbox must list the item with a title made from the repository, the number, the
        // action and the issue title.
        Assert.Contains(("[acme/web] Issue #7 opened: Login page crashes", "github:issue:acme/web#7"), await InboxAsync());
    }

    [Fact]
    public async Task Each_move_of_a_github_issue_thread_in_the_inbox_comments_on_the_issue()
    {
        using var github = new HttpClient { BaseAddress = new Uri(fixture.StandInsUrl) };
        github.DefaultRequestHeaders.Authorization = new("Bearer", "ghp_test");
        (await _host.Http.PutAsJsonAsync("/api/plugins/github/credentials", new { pluginKey = "github", values = new { personalAccessToken = "ghp_test" } })).EnsureSuccessStatusCode();
        var number = (await (await github.PostAsJsonAsync("/repos/acme/ops/issues", new { title = "Disk full" })).Content
            .ReadFromJsonAsync<JsonElement>()).GetProperty("number").GetInt32();
        // In a $$$ raw string only triple braces interpolate, so the JSON's single braces stay
        // literal.
        var body = $$$"""{"action":"opened","issue":{"number":{{{number}}},"title":"Disk full"},"repository":{"full_name":"acme/ops"},"sender":{"login":"ann"}}""";
        // The response is disposed at once; the delivery is confirmed by the inbox item found
        // below.
        using (await DeliverAsync("gh-acme", body, ("X-Hub-Signature-256", "sha256=" + Sign(body)),
            ("X-GitHub-Event", "issues"), ("X-GitHub-Delivery", Guid.NewGuid().ToString()))) { }
        // Searches the first 100 inbox items for this issue's aggregate key and returns its id, or
        // null while the item is absent.
        var id = await _host.UntilAsync("the issue's inbox item", async () => (await _host.Http.GetFromJsonAsync<JsonElement>("/api/inbox?pageSize=100"))
            .GetProperty("items").EnumerateArray().Where(i => i.GetProperty("aggregateKey").GetString() == $"github:issue:acme/ops#{number}")
            .Select(i => i.GetProperty("id").GetString()).FirstOrDefault());

        // Each move fires the issue scheme's transition, whose comment effect posts on the issue.
        var comments = new List<string>();
        // Acknowledge, defer until one day ahead in round-trip O format, then resolve, in that
        // order.
        foreach (var (tool, arguments) in new (string, object)[]
                 { ("inbox_ack", new { id }), ("inbox_defer", new { id, untilUtc = DateTime.UtcNow.AddDays(1).ToString("O") }), ("inbox_resolve", new { id }) })
        {
            await _host.CallToolOkAsync(tool, arguments);
            comments = await _host.UntilAsync($"the comment of {tool}", async () =>
            {
                var posted = (await github.GetFromJsonAsync<JsonElement>($"/repos/acme/ops/issues/{number}/comments")).EnumerateArray()
                    .Select(c => c.GetProperty("body").GetString()!).ToList();
                return posted.Count > comments.Count ? posted : null;
            });
        }
        // Only the first two words of each comment are compared, so a comment that starts
        // "Resolved by" followed by a name becomes "Resolved by".
        Assert.Equal(["Acknowledged by", "Deferred until", "Resolved by"], comments.Select(c => string.Join(' ', c.Split(' ')[..2])));
    }

    [Fact]
    public async Task A_signed_linear_issue_event_reaches_the_linear_handler_and_shows_in_the_inbox()
    {
        var body = """{"action":"create","type":"Issue","data":{"identifier":"ENG-42","title":"Checkout is slow","state":{"name":"Todo"},"team":{"key":"ENG"}}}""";

        // Linear's signature header carries the bare lowercased signature, without the sha256=
        // prefix that GitHub deliveries use.
        using var response = await DeliverAsync("linear", body, ("Linear-Signature", Sign(body)), ("Linear-Delivery", Guid.NewGuid().ToString()));

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        // The log line shows that the Linear handler mapped Issue/create to the aggregate key
        // linear:issue:ENG-42.
        await _host.WaitForLogAsync("Linear webhook Issue/create → aggregate linear:issue:ENG-42");
        Assert.Contains(("[Linear] ENG-42 created: Checkout is slow", "linear:issue:ENG-42"), await InboxAsync());
    }

    [Fact]
    public async Task Twenty_deliveries_sent_while_the_inbox_is_read_all_arrive()
    {
        // A fresh repository name keeps this test's issue keys apart from other items on the
        // shared host.
        var repo = "acme/load-" + Guid.NewGuid().ToString("N")[..6];
        using var reading = new CancellationTokenSource();
        // Keeps three concurrent inbox reads in flight until cancelled. The token is checked only
        // between rounds, so a round already in progress finishes.
        var reader = Task.Run(async () =>
        {
            while (!reading.IsCancellationRequested)
                await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => _host.Http.GetStringAsync("/api/inbox?pageSize=100")));
        });

        // All twenty deliveries, issue numbers 1 to 20, are posted concurrently.
        var sent = await Task.WhenAll(Enumerable.Range(1, 20).Select(n => GitHubIssueAsync(
            $$$"""{"action":"opened","issue":{"number":{{{n}}},"title":"Load {{{n}}}"},"repository":{"full_name":"{{{repo}}}"},"sender":{"login":"ann"}}""")));
        // Counts items whose key starts with github:issue:<repo>#. All twenty must appear within
        // the 100-item page.
        await _host.UntilAsync("twenty inbox items", async () =>
            (await InboxAsync()).Count(i => i.Item2?.StartsWith($"github:issue:{repo}#") == true) == 20 ? "all" : null);
        // Stops the reader and awaits it, so a failed read surfaces before the assertions.
        reading.Cancel();
        await reader;

        // Statuses are checked only after all items have arrived.
        Assert.All(sent, status => Assert.Equal(HttpStatusCode.Accepted, status));
    }

    /// <summary>
    /// The same secret the fixture registers for both sources, so the signatures made here are
    /// checked against it.
    /// </summary>
    private const string Secret = "webhook-secret";

    /// <summary>
    /// Signature of the body under the shared secret, lowercased; GitHub deliveries add the sha256=
    /// prefix in front of it.
    /// </summary>
    private static string Sign(string body) => WebhookControllerTests.Sign(body, Secret).ToLowerInvariant();

    /// <summary>
    /// Posts a signed issues event to the gh-acme source with a fresh delivery id each time and
    /// returns only the status code.
    /// </summary>
    private async Task<HttpStatusCode> GitHubIssueAsync(string body)
    {
        using var response = await DeliverAsync("gh-acme", body, ("X-Hub-Signature-256", "sha256=" + Sign(body)),
            ("X-GitHub-Event", "issues"), ("X-GitHub-Delivery", Guid.NewGuid().ToString()));
        return response.StatusCode;
    }

    /// <summary>Posts as the provider does, to the source's address on the gateway: only the source's own headers.</summary>
    private async Task<HttpResponseMessage> DeliverAsync(string sourceId, string body, params (string Name, string Value)[] headers)
    {
        // Waits until both registrations have been pushed, so the gateway knows the source before
        // the post.
        await _host.WaitForLogAsync("Pushed 2 webhook registration(s) to the gateway");
        // Uses a new client rather than the host's, so the request carries only the source's own
        // headers.
        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Post, $"{fixture.StandInsUrl}/webhooks/{sourceId}")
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

    /// <summary>
    /// A host joined to the webhook gateway stand-in, with a GitHub and a Linear source. Sources made
    /// over REST reach the gateway when the host connects, so the host is started again after them.
    /// </summary>
    public sealed class Fixture : StandInsHostFixture
    {
        private const string HubToken = "gateway-hub-token";

        protected override string[] StandInSettings => ["--Gateway:Hub:Token=" + HubToken];

        protected override Dictionary<string, string?> Settings => new()
        {
            ["Plugins:SqlExplorer:Ssrf:AllowLoopback"] = "true",
            ["Webhooks:PublicBaseUrl"] = StandInsUrl + "/webhooks",
            ["Gateway:SignalRHub:Url"] = StandInsUrl + "/webhooks/hub",
            ["Gateway:Hub:Token"] = HubToken,
            ["Plugins:GitHub:ApiBaseUrl"] = StandInsUrl,
            ["Inbox:GithubLifecycleBridge:Enabled"] = "true",
        };

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // Two sources, gh-acme for GitHub and linear for Linear, each registered with its
            // signature header, its delivery-id header and the shared Secret under tenant acme.
            foreach (var (sourceId, plugin, signatureHeader, deliveryIdHeader) in new[]
                     {
                         ("gh-acme", "github", "X-Hub-Signature-256", "X-GitHub-Delivery"),
                         ("linear", "linear", "Linear-Signature", "Linear-Delivery"),
                     })
            {
                using var created = await Host.Http.PostAsJsonAsync("/api/webhooks/registrations", new
                {
                    sourceId, displayName = sourceId, pluginKey = plugin, tenantId = "acme", secret = Secret,
                    algorithm = "hmac-sha256", signatureHeader, deliveryIdHeader, isActive = true,
                });
                created.EnsureSuccessStatusCode();
            }
            // Restarts on the same Home with the same settings, so the new host connects with both
            // registrations already stored.
            await Host.StopAsync();
            // Host is replaced, and every test reads this restarted instance.
            Host = await RunningHost.StartAsync(Host.Home, Settings);
        }
    }
}
