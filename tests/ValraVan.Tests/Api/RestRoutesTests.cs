/*
 * Exercises the Standalone host's REST routes through the shared HostFixture, whose one host and
 * its stores serve every test in the class. Each test tags what it creates with Key, a prefix plus
 * a fresh GUID. It then filters results down to those tags, because other tests and earlier runs
 * leave their own rows in the same stores. GetJson parses a body, Status keeps only the status
 * code, and Strings pulls one string property from each element of a JSON array. Some setup writes
 * straight to Redis or to the inbox store, to create states that no route offers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using StackExchange.Redis;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.Api;

/// <summary>
/// REST routes of the Standalone host, each with a few items of its input and a harmless mistake:
/// experiences top, focus timeline and attachments, data, inbox, consent, agents, sagas and the
/// landscape archive.
/// </summary>
public sealed class RestRoutesTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    private HttpClient Http => fixture.Host.Http;

    /// <summary>
    /// Example: Key("cat") gives i16-cat- followed by 32 hex digits, so two calls never share a
    /// value and category and other differ.
    /// </summary>
    private static string Key(string what) => $"i16-{what}-{Guid.NewGuid():N}";

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so only routes expected to succeed go
    /// through this helper.
    /// </summary>
    private async Task<JsonElement> GetJson(string url) => await Http.GetFromJsonAsync<JsonElement>(url);

    /// <summary>
    /// The response is disposed at once and only its status is kept; error bodies are never read.
    /// </summary>
    private async Task<HttpStatusCode> Status(HttpMethod method, string url, HttpContent? body = null)
    {
        using var response = await Http.SendAsync(new HttpRequestMessage(method, url) { Content = body });
        return response.StatusCode;
    }

    private static string[] Strings(JsonElement array, string property) =>
        [.. array.EnumerateArray().Select(e => e.GetProperty(property).GetString()!)];

    [Fact]
    public async Task Top_experiences_keep_to_the_category_best_feedback_first()
    {
        string category = Key("cat"), other = Key("cat");
        // Create makes an experience in a category and posts one feedback vote per flag. A refused
        // post fails the test at once.
        async Task<string> Create(string cat, string title, params bool[] feedback)
        {
            var id = await RunningHost.CreateExperienceAsync(Http, title, cat);
            foreach (var positive in feedback)
                (await Http.PostAsJsonAsync($"/api/experiences/{id}/feedback", new { isPositive = positive })).EnsureSuccessStatusCode();
            return id;
        }
        await Create(category, "disliked", false);
        // liked has two positive votes and disliked one negative, so liked ranks first. elsewhere
        // sits in another category and must stay out of the first list.
        await Create(category, "liked", true, true);
        await Create(other, "elsewhere", true);

        Assert.Equal(["liked", "disliked"], Strings(await GetJson($"/api/experiences/top?category={category}"), "title"));
        Assert.Equal(["elsewhere"], Strings(await GetJson($"/api/search/recent?category={other}"), "title"));
        // A category nobody used gives an empty array, not an error.
        Assert.Empty((await GetJson($"/api/experiences/top?category={Key("none")}")).EnumerateArray());
    }

    [Fact]
    public async Task Focus_timeline_applies_limit_agent_and_inference_filters()
    {
        var focus = Key("tl");
        // Staging the focus under agent scene records its creation event, the first entry of the
        // timeline.
        await fixture.Host.CallToolAsync("focus_stage", new { focusKey = focus, focusText = "t", agentId = "scene", tasks = "[]" });
        // One inference event of the scene-setter, as the agent bridge records it.
        await using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379");
        // The inference entry is scored one minute ahead, so it sorts after the staging event and
        // ends the full timeline.
        await redis.GetDatabase().SortedSetAddAsync(FocusKeys.Inference(focus, "scene"),
            JsonSerializer.Serialize(new { timestamp = DateTime.UtcNow.AddMinutes(1), agentId = "scene", eventType = "tool_call" }),
            DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());

        async Task<(string[] Types, bool Truncated)> Timeline(string query)
        {
            var t = await GetJson($"/api/focus/{focus}/timeline?{query}");
            return (Strings(t.GetProperty("entries"), "type"), t.GetProperty("truncated").GetBoolean());
        }
        // With no filters the entries end in tool_call. limit=1 keeps only the first entry and
        // sets truncated. agentId=scene leaves the creation event and the inference entry.
        // excludeInference drops tool_call.
        var all = await Timeline("");
        Assert.Equal("tool_call", all.Types[^1]);
        Assert.False(all.Truncated);
        var first = await Timeline("limit=1");
        Assert.Equal(all.Types[..1], first.Types);
        Assert.True(first.Truncated);
        Assert.Equal(["FocusCreatedEvent", "tool_call"], (await Timeline("agentId=scene")).Types);
        Assert.DoesNotContain("tool_call", (await Timeline("excludeInference=true")).Types);
    }

    [Fact]
    public async Task Focus_attachments_are_listed_by_name_and_downloaded()
    {
        var focus = Key("att");
        // b.md is attached before a.csv, so the name-ordered list below differs from the attach
        // order.
        await fixture.Host.CallToolAsync("focus_attach", new { focusKey = focus, name = "b.md", content = "# B" });
        await fixture.Host.CallToolAsync("focus_attach", new { focusKey = focus, name = "a.csv", content = "x,y", contentType = "text/csv" });

        Assert.Equal(["a.csv", "b.md"], Strings(await GetJson($"/api/focus/{focus}/attachments"), "name"));
        using var file = await Http.GetAsync($"/api/focus/{focus}/attachments/a.csv");
        // The content type text/csv given at attach time comes back as the media type of the
        // download.
        Assert.Equal(("text/csv", "x,y"), (file.Content.Headers.ContentType!.MediaType, await file.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Get, $"/api/focus/{focus}/attachments/none.txt"));
    }

    [Fact]
    public async Task Data_routes_answer_404_for_an_unknown_actor_and_400_for_a_bad_file()
    {
        // Form sends the text as a file part named File, with filename data.csv, plus any named
        // text fields.
        static MultipartFormDataContent Form(string text, params (string Name, string Value)[] fields)
        {
            var form = new MultipartFormDataContent { { new StringContent(text), "File", "data.csv" } };
            foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
            return form;
        }
        using var created = await Http.PostAsync("/Data/upload-csv", Form("name,age\nann,3\n"));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // The rename on a real id returns 200 even though an empty File part rides along.
        Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Patch, $"/Data/{id}/rename", Form("", ("Name", "people"))));
        // An empty CSV gets 400, and so does an unknown Format value on a text upload.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(HttpMethod.Post, "/Data/upload-csv", Form("")));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(HttpMethod.Post, "/Data/upload-txt", Form("a", ("Format", "bogus"))));
        // The unknown id none gives 404 on update, rename and delete alike.
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Post, "/Data/update-csv", Form("a\n1", ("ActorId", "none"))));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Patch, "/Data/none/rename", Form("", ("Name", "x"))));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Delete, "/Data/none/delete"));
        Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Delete, $"/Data/{id}/delete"));
    }

    [Fact]
    public async Task Inbox_list_filters_on_priority_category_and_status_and_pages_from_one()
    {
        // Other tests here file items too: the filters are read on this test's own items, the
        // paging against the whole list.
        await using var inbox = InboxDb.Open(fixture.Host);
        var run = Key("list");
        // Items are emitted through the store directly, not over HTTP, for the owner that the
        // InboxDb helper opens.
        Task<Guid> Emit(string title, string priority, string category) =>
            inbox.Producer.EmitAsync(inbox.Owner, new InboxItemDraft { Title = $"{run} {title}", Priority = priority, Category = category });
        await Emit("one", "high", "Alert");
        await Emit("two", "low", "Approval");
        // three is high priority, in category Approval, and the only item acknowledged.
        var three = await Emit("three", "high", "Approval");
        (await Http.PostAsync($"/api/inbox/{three}/acknowledge", null)).EnsureSuccessStatusCode();

        async Task<string[]> All(string query) => Strings((await GetJson($"/api/inbox?{query}")).GetProperty("items"), "title");
        // Titles reads one large page, keeps this run's items and strips the run prefix and its
        // space, so i16-list-<guid> three becomes three.
        async Task<string[]> Titles(string query) =>
            [.. (await All("pageSize=200&" + query)).Where(t => t.StartsWith(run)).Select(t => t[(run.Length + 1)..])];
        Assert.Equal(["three", "two", "one"], await Titles(""));
        // priority=High matches items emitted with a lower-case high.
        Assert.Equal(["three", "one"], await Titles("priority=High"));
        Assert.Equal(["three", "two"], await Titles("category=Approval"));
        Assert.Equal(["three"], await Titles("status=acknowledged"));
        // Page 2 of size 2 must equal the third and fourth items of the full list, so page numbers
        // count from one.
        Assert.Equal((await All("pageSize=200")).Skip(2).Take(2), await All("page=2&pageSize=2"));
    }

    [Fact]
    public async Task Inbox_list_takes_the_synthetic_status_and_priority_markers()
    {
        await using var inbox = InboxDb.Open(fixture.Host);
        var run = Key("markers");
        Task<Guid> Emit(string title, string priority, string contentType = "generic") =>
            inbox.Producer.EmitAsync(inbox.Owner, new() { Title = $"{run} {title}", Priority = priority, ContentType = contentType });
        await Emit("critical", "critical");
        await Emit("urgent", "Urgent");
        (await Http.PostAsync($"/api/inbox/{await Emit("low", "low")}/acknowledge", null)).EnsureSuccessStatusCode();
        await Emit("approval card", "high", "approval");
        // gated is bound to a workflow with fresh ids. It counts as an approval below even though
        // its content type is generic.
        await inbox.Store.BindWorkflowAsync(inbox.Owner, await Emit("gated", "medium"), Guid.NewGuid(), Guid.NewGuid());

        // The inbox page's Critical and Approval chips reach the store as these markers, as inbox_list's do;
        // "_active" is every non-terminal item.
        async Task<string[]> Titles(object filter) =>
            [.. (await fixture.Host.CallToolAsync("inbox_list", filter)).GetProperty("data").GetProperty("items").EnumerateArray()
                .Select(i => i.GetProperty("title").GetString()!).Where(t => t.StartsWith(run)).Select(t => t[(run.Length + 1)..]).Order()];
        // _danger takes critical and Urgent, whatever their letter case.
        Assert.Equal(["critical", "urgent"], await Titles(new { priority = "_danger", limit = 200 }));
        Assert.Equal(["approval card", "gated"], await Titles(new { contentType = "_approval", limit = 200 }));
        // _active leaves out none of them, and the acknowledged low item is still listed.
        Assert.Equal(["approval card", "critical", "gated", "low", "urgent"], await Titles(new { status = "_active", limit = 200 }));
    }

    [Fact]
    public async Task Consent_rule_added_shows_in_the_effective_rules_and_is_deleted_without_a_capability()
    {
        var plugin = Key("plug");
        (await Http.PostAsJsonAsync("/api/consent/rules", new { pluginName = plugin, operation = "Read", level = 3 })).EnsureSuccessStatusCode();
        (await Http.PostAsJsonAsync("/api/consent/rules", new { pluginName = plugin, operation = "custom_op", level = 0 })).EnsureSuccessStatusCode();
        async Task<string[]> Effective() =>
            [.. (await GetJson($"/api/consent/rules/effective/{plugin}")).EnumerateArray()
                .Where(r => r.GetProperty("pluginName").GetString() == plugin)
                .Select(r => $"{r.GetProperty("operation").GetString() ?? r.GetProperty("operationString").GetString()}:{r.GetProperty("level").GetString()}")];
        // Level 3 reads back as Block and level 0 as Allow. custom_op takes its name from
        // operationString whenever operation is null.
        Assert.Equal(["Read:Block", "custom_op:Allow"], await Effective());

        // Deleting by plugin and the operation Read removes only that rule; custom_op stays.
        Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Delete, $"/api/consent/rules?pluginName={plugin}&operation=Read"));
        Assert.Equal(["custom_op:Allow"], await Effective());
        Assert.Equal(["custom_op"], (await GetJson("/api/consent/rules")).EnumerateArray()
            .Where(r => r.GetProperty("pluginName").GetString() == plugin).Select(r => r.GetProperty("operationDisplay").GetString()));
    }

    [Fact]
    public async Task A_plugin_page_consent_rule_is_listed_as_a_user_rule_and_deleted_as_one()
    {
        var plugin = Key("page");
        (await Http.PutAsJsonAsync($"/api/plugins/{plugin}/consent", new { pluginKey = plugin, operationString = "x:run", level = 0 })).EnsureSuccessStatusCode();
        async Task<string[]> Listed() => [.. (await GetJson("/api/consent/rules")).EnumerateArray()
            .Where(r => r.GetProperty("pluginName").GetString() == plugin).Select(r => r.GetProperty("source").ToString())];
        // source is compared as the number of the User enum member, the way the route writes it.
        Assert.Equal([((int)UiConsentRuleSource.User).ToString()], await Listed());

        // The delete names x:run as both the capability and the operation.
        Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Delete, $"/api/consent/rules?pluginName={plugin}&capability=x:run&operation=x:run"));
        Assert.Empty(await Listed());
    }

    [Fact]
    public async Task Agents_list_without_a_user_id_takes_the_caller()
    {
        // One fixed uid: a later run registers the same agent again instead of adding one to the shared Redis.
        const string uid = "tests-rest-routes-agent";
        // Registration travels over the bridge socket and the list fills asynchronously, so the
        // test waits with UntilAsync.
        using var bridge = await fixture.Host.ConnectWebSocketAsync("/ws/bridge");
        await bridge.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "register_agents", agents = new[] { new { name = "mine", uid, kind = "claude", skills = Array.Empty<string>() } },
        }), WebSocketMessageType.Text, true, default);

        await fixture.Host.UntilAsync("the caller's agent to be listed", async () =>
            Strings(await GetJson("/api/agents"), "agentId").Contains(uid) ? "listed" : null, 15);
        // Asking for another user id still lists the agent.
        Assert.Contains(uid, Strings(await GetJson("/api/agents?userId=someone-else"), "agentId"));
        Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Get, "/api/agents/available"));
    }

    [Fact]
    public async Task Sagas_refuse_a_bad_plan_with_400_and_an_unknown_id_with_404()
    {
        Task<HttpStatusCode> Create(string steps) =>
            Status(HttpMethod.Post, "/api/sagas", JsonContent.Create(new { name = "s", description = "d", stepsJson = steps }));
        // An empty plan, a step with no plugin or operation, and broken JSON each get 400. A
        // single plugin step gets 200.
        Assert.Equal(HttpStatusCode.BadRequest, await Create("[]"));
        Assert.Equal(HttpStatusCode.BadRequest, await Create("""[{"tool":"x"}]"""));
        Assert.Equal(HttpStatusCode.BadRequest, await Create("[{"));
        Assert.Equal(HttpStatusCode.OK, await Create("""[{"plugin":"p","operation":"Read"}]"""));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Post, "/api/sagas/none/execute"));
        Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Post, "/api/sagas/none/cancel"));
    }

    [Fact]
    public async Task Decided_focus_shows_in_the_landscape_archive()
    {
        var focus = Key("arch");
        await fixture.Host.CallToolAsync("focus_stage", new { focusKey = focus, focusText = "archive me", agentId = "scene", tasks = "[]" });
        // Before the decision, the focus is absent from the archive.
        Assert.DoesNotContain(focus, Strings(await GetJson("/api/ui/landscape/archive"), "key"));
        await fixture.Host.CallToolAsync("focus_decide", new { focusKey = focus, agentId = "scene", synthesis = "done" });

        // Single fails if the focus appears zero times or more than once after the decision.
        var archived = (await GetJson("/api/ui/landscape/archive")).EnumerateArray().Single(a => a.GetProperty("key").GetString() == focus);
        Assert.Equal("archive me", archived.GetProperty("title").GetString());
    }
}
