/*
 * Runs the host end to end against one StandIns server that answers for each outside API the
 * plugins call: GitHub, Google Drive, Microsoft Graph and Gmail, Telegram, TEI, a VLM, Whisper and
 * Tesseract. The class Fixture starts one host for all tests with each plugin's base URL pointed
 * at that server. Tests drive plugins through tool calls, REST endpoints and the server's own chat
 * and upload routes. Background work such as the Telegram poller, the alt-text sweep and heartbeat
 * triage is awaited through the host's UntilAsync and WaitForLogAsync helpers. Telegram tests
 * share one chat that the fixture binds once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Media.Infrastructure.Postgres;
using ValraVan.StandIns;
using ValraVan.Storage.FileSystem;
using ValraVan.Tests.Api;

namespace ValraVan.Tests.Plugins.Host;

/// <summary>
/// Each plugin that talks to an outside server, run through the running host (MCP tools, REST,
/// the heartbeat and media sweeps, the Telegram poller) against its stand-in in stubs/StandIns.
/// </summary>
public sealed class PluginServerTests(PluginServerTests.Fixture fixture) : IClassFixture<PluginServerTests.Fixture>
{
    /// <summary>A 456×66 PNG reading "INVOICE 4711".</summary>
    private static readonly byte[] InvoicePng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAcgAAABCCAAAAAD2lhk8AAABBklEQVR42u3bMQ6EIBBAUe5/abe1UDLD6IryfrlBMTyLxWjb9ImaJQApkAIpkCAFUiAFEqRAahrI1m0/5uBEyTFnM2av59rzpJevPFfkGkJjQIIECRIkSJAgl4GMHNxfrDuw67/XweLrMEZenwUkSJAgQYIECRJkZIFmg8yOGdty1Gd/ePsBEiRIkCBBggS5AOTZX+Q5IeuPy/ubrhuRQIIECRIkSJAgQZYh19l+ZF89Gbs5QIIECRIkSJAgQf4HMsL29lc96rcXSJAgQYIECRIkyDHIqz6ryz5W/tJndVmeyEd3oVeZQYIECRIkSJAgl4HUewMJUiAFUiBBCqRACiRIgdSj/QBzp9ViYayDcQAAAABJRU5ErkJggg==");

    private readonly RunningHost _host = fixture.Host;

    [Fact]
    public async Task GitHub_issue_commands_reach_the_github_server_and_read_back()
    {
        // Credentials are stored through the REST endpoint first, and the GitHub tools then use
        // this personal access token.
        await fixture.PutAsync("/api/plugins/github/credentials", new { pluginKey = "github", values = new { personalAccessToken = "ghp_test" } });

        // The created issue's number ties the later calls together.
        var number = Item(await Tool("github_issue_create", new { owner = "acme", repo = "web", title = "Login fails", body = "500 on submit" }))
            .GetProperty("number").GetInt32();
        await Tool("github_issue_comment", new { owner = "acme", repo = "web", number, body = "Looking into it" });
        // Labels and state take the repository as owner/repo in one field, while the other tools
        // take owner and repo separately.
        await Tool("github_issue_add_labels", new { repo = "acme/web", number, labels = new[] { "bug" } });
        await Tool("github_issue_set_state", new { repo = "acme/web", number, state = "closed" });

        var issue = Item(await Tool("github_issue_read", new { owner = "acme", repo = "web", number }));
        // One comment was posted, so the issue reads back with comments 1, state closed and the
        // bug label.
        Assert.Equal(("Login fails", "closed", 1), (issue.GetProperty("title").GetString(), issue.GetProperty("state").GetString(), issue.GetProperty("comments").GetInt32()));
        Assert.Equal(new[] { "bug" }, issue.GetProperty("labels").EnumerateArray().Select(l => l.GetProperty("name").GetString()));
        Assert.Contains("acme/web", Items(await Tool("github_repo_list")).Select(r => r.GetProperty("full_name").GetString()));
        // With resource issues and state closed, the list tool returns issues rather than
        // repositories, and only the issue closed above is expected.
        var closed = Items(await Tool("github_repo_list", new { resource = "issues", owner = "acme", repo = "web", state = "closed" }));
        Assert.Equal(new[] { number }, closed.Select(i => i.GetProperty("number").GetInt32()));
    }

    [Fact]
    public async Task Google_drive_searches_lists_reads_and_exports_the_files_it_holds()
    {
        // The Drive tools use this access token, and UploadAsync sends the same token to the
        // server.
        await fixture.PutAsync("/api/plugins/gdrive/credentials", new { pluginKey = "gdrive", values = new { accessToken = "ya29.test" } });
        // A Google Docs document, which only export turns into text, and a CSV file, whose raw
        // text read_content returns.
        var doc = await fixture.UploadAsync("Roadmap", "application/vnd.google-apps.document", "Q3: ship the billing page");
        var csv = await fixture.UploadAsync("budget.csv", "text/csv", "item,cost\nhosting,1200");

        // Only the CSV contains hosting, so the full-text search finds just that file.
        Assert.Equal(new[] { "budget.csv" }, Items(await Tool("gdrive_search", new { q = "hosting" })).Select(f => f.GetProperty("name").GetString()));
        // List returns both files, budget.csv before Roadmap.
        Assert.Equal(new[] { "budget.csv", "Roadmap" }, Items(await Tool("gdrive_list")).Select(f => f.GetProperty("name").GetString()));
        Assert.Equal("text/csv", Item(await Tool("gdrive_read", new { fileId = csv })).GetProperty("mimeType").GetString());
        Assert.Equal("item,cost\nhosting,1200", Item(await Tool("gdrive_read_content", new { fileId = csv })).GetProperty("content").GetString());
        Assert.Equal("Q3: ship the billing page", Item(await Tool("gdrive_export", new { fileId = doc })).GetProperty("content").GetString());
    }

    [Fact]
    public async Task Mail_sends_searches_reads_and_drafts_through_graph_and_gmail()
    {
        // The microsoft connection goes to the Graph base URL and the google connection to the
        // Gmail base URL set in the fixture.
        await Tool("mail_add_connection", new { name = "work", provider = "microsoft", accessToken = "graph-token", email = "ana@contoso.com" });
        await Tool("mail_add_connection", new { name = "home", provider = "google", accessToken = "gmail-token", email = "ana@example.com" });

        await Tool("mail_send", new { connection = "work", to = "bob@contoso.com", subject = "Quarterly numbers", body = "Revenue is up 12 percent." });
        // The lowercase query finds the sent message by its capitalised subject. Read then returns
        // its text under body.content.
        var sent = Items(await Tool("mail_search", new { connection = "work", q = "quarterly" })).Single();
        var read = Item(await Tool("mail_read", new { connection = "work", id = sent.GetProperty("id").GetString() }));
        Assert.Equal("Revenue is up 12 percent.", read.GetProperty("body").GetProperty("content").GetString());
        var draft = Item(await Tool("mail_draft", new { connection = "work", to = "bob@contoso.com", subject = "Follow-up", body = "Notes" }));
        Assert.Equal(("Follow-up", true), (draft.GetProperty("subject").GetString(), draft.GetProperty("isDraft").GetBoolean()));

        await Tool("mail_send", new { connection = "home", to = "bob@example.com", subject = "Lunch on Friday", body = "Noon?" });
        var gmail = Items(await Tool("mail_search", new { connection = "home", q = "lunch" })).Single();
        // Gmail messages carry the subject as a header in payload.headers rather than as a field.
        Assert.Contains(gmail.GetProperty("payload").GetProperty("headers").EnumerateArray(),
            h => h.GetProperty("name").GetString() == "Subject" && h.GetProperty("value").GetString() == "Lunch on Friday");
        var gmailDraft = Item(await Tool("mail_draft", new { connection = "home", to = "bob@example.com", subject = "Later", body = "x" }));
        // A Gmail draft wraps its message, which carries the DRAFT label.
        Assert.Equal(new[] { "DRAFT" }, gmailDraft.GetProperty("message").GetProperty("labelIds").EnumerateArray().Select(l => l.GetString()));
    }

    [Fact]
    public async Task Telegram_binds_the_chat_that_sends_the_code_and_reports_it()
    {
        // The chat is bound once per fixture, and later tests reuse the same chat.
        var chat = await fixture.BoundChatAsync();

        var status = Item(await Tool("telegram_channel_status"));
        Assert.Equal((true, chat), (status.GetProperty("bound").GetBoolean(), status.GetProperty("chatId").GetInt64()));
        // The bot's confirmation in that chat starts with Connected followed by a
        // backslash-escaped period, exactly as the text was sent.
        Assert.Contains(await fixture.ChatAsync(chat), m => m.GetProperty("text").GetString()!.StartsWith("Connected\\.", StringComparison.Ordinal));
    }

    [Fact]
    public async Task My_connections_shows_the_bound_telegram_panel_and_the_mail_accounts_panel()
    {
        await fixture.BoundChatAsync();

        var html = await _host.Http.GetStringAsync("/me/connections");

        // The page shows the Telegram panel as bound, with the username sent during binding, and
        // it shows the mail accounts panel.
        Assert.Contains("Bound (recipient ana).", html);
        Assert.Contains("Mail Accounts", html);
    }

    [Fact]
    public async Task Whisper_transcribes_a_voice_note_and_the_bot_echoes_what_it_heard()
    {
        var chat = await fixture.BoundChatAsync();
        // Builds a minimal WAV file: a 44-byte header followed by three seconds of silent 16-bit
        // mono samples at 16,000 Hz, which is 16000 × 2 × 3 = 96,000 data bytes.
        const int rate = 16000;
        var wav = new byte[44 + rate * 2 * 3];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
        // Offset 8 holds the WAVE form type, followed directly by the fmt chunk id.
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
        // The fmt chunk gives size 16, format 1 for PCM, one channel, the sample rate, a byte rate
        // of 32,000 per second and 16 bits per sample.
        BitConverter.GetBytes(16).CopyTo(wav, 16);
        BitConverter.GetBytes((short)1).CopyTo(wav, 20);
        BitConverter.GetBytes((short)1).CopyTo(wav, 22);
        BitConverter.GetBytes(rate).CopyTo(wav, 24);
        BitConverter.GetBytes(rate * 2).CopyTo(wav, 28);
        BitConverter.GetBytes((short)16).CopyTo(wav, 34);
        // The data chunk id and its length; the samples themselves stay zero.
        Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
        BitConverter.GetBytes(rate * 2 * 3).CopyTo(wav, 40);

        // Posting the audio to the chat on the server's Telegram routes makes it arrive for the
        // host's polling bot as a voice note.
        using var voice = new ByteArrayContent(wav) { Headers = { ContentType = new MediaTypeHeaderValue("audio/wav") } };
        (await fixture.StandIns.PostAsync($"/telegram/bot{fixture.BotToken}/chats/{chat}", voice)).EnsureSuccessStatusCode();

        var heard = await _host.UntilAsync("the bot to echo the voice note", async () => (await fixture.ChatAsync(chat)).Select(m => m.GetProperty("text").GetString())
            .FirstOrDefault(t => t!.StartsWith("🔊 Heard:", StringComparison.Ordinal)));
        // The duration in the echo must match the three seconds written into the header.
        Assert.StartsWith("🔊 Heard: 3 seconds of audio", heard);
    }

    [Fact]
    public async Task Human_in_loop_request_lands_in_the_inbox_and_check_reports_the_tapped_decision()
    {
        var chat = await fixture.BoundChatAsync();
        // Both approval operations get a stored consent entry at level 0 before they are called.
        foreach (var op in new[] { "human:request_approval", "human:check_approval" })
            await fixture.PutAsync("/api/plugins/human-in-loop/consent", new { pluginKey = "human-in-loop", operationString = op, level = 0 });

        // waitSeconds 0 returns at once with a request id instead of waiting for a decision.
        var requestId = Item(await Tool("human-in-loop_human_request_approval", new { prompt = "Deploy v2 to production?", action = "deploy:prod", waitSeconds = 0 }))
            .GetProperty("requestId").GetString();
        var inbox = await _host.Http.GetFromJsonAsync<JsonElement>("/api/inbox");
        // The request shows up in the inbox under correlation id approval: followed by the request
        // id.
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), i => i.GetProperty("correlationId").GetString() == "approval:" + requestId);
        Assert.Equal("pending", Item(await Tool("human-in-loop_human_check_approval", new { requestId })).GetProperty("status").GetString());

        // Casting to a nullable element lets FirstOrDefault return null, which keeps UntilAsync
        // waiting. The prompt is the message whose JSON contains approve: and the request id.
        var prompt = await _host.UntilAsync("the approval prompt in the chat", async () => (await fixture.ChatAsync(chat)).Cast<JsonElement?>()
            .FirstOrDefault(m => m!.Value.ToString().Contains("approve:" + requestId, StringComparison.Ordinal)));
        // The tap names the prompt's message id and the button text, as a user pressing the
        // approve button would.
        using var tap = await fixture.StandIns.PostAsJsonAsync($"/telegram/bot{fixture.BotToken}/chats/{chat}/taps",
            new { message_id = prompt.GetProperty("message_id").GetInt64(), text = "✅ Approve" });
        tap.EnsureSuccessStatusCode();

        // The decision reaches the check only after the poller picks up the tap, so the status is
        // polled until it reads approved.
        Assert.Equal("approved", await _host.UntilAsync("the tapped decision", async () =>
            Item(await Tool("human-in-loop_human_check_approval", new { requestId })).GetProperty("status").GetString() is "approved" ? "approved" : null));
    }

    [Fact]
    public async Task Tei_embeds_a_batch_and_similar_reranks_the_matching_memory_first()
    {
        // "similar" answers are cached in Redis (this fixture's database, which outlives the run) by
        // query: a token of this run's in the texts and the query keeps an earlier run's answer out.
        var run = Guid.NewGuid().ToString("N")[..8];
        // Two memories carry this run's token, and the billing one shares words with the query
        // below.
        await Tool("remember", new { key = "billing", content = $"The billing page times out when the invoice list is long ({run})", type = "experience" });
        await Tool("remember", new { key = "mobile", content = $"Mobile app login uses biometric unlock ({run})", type = "experience" });

        var embedded = await Tool("embed");
        // Embedding processes exactly the two memories stored above.
        Assert.Equal(2, embedded.GetProperty("data").GetProperty("processed").GetInt32());
        var results = (await Tool("similar", new { query = $"invoice billing login {run}" })).GetProperty("data").GetProperty("results")
            .EnumerateArray().Select(r => r.GetProperty("title").GetString()).ToList();
        // The billing memory ranks first and the mobile one second.
        Assert.Equal(new[] { "billing", "mobile" }, results);
        // A logged reranker failure would mean the order did not come from the reranker.
        Assert.DoesNotContain("Reranker failed", _host.Log);
    }

    [Fact]
    public async Task Vlm_writes_the_alt_text_of_a_pending_image_from_its_bytes()
    {
        // Nothing in the host ingests media from outside yet; the asset goes in through the host's
        // own store, on the host's database and blob folder, and the host's sweep describes it.
        var db = new PooledDbContextFactory<MediaDbContext>(new DbContextOptionsBuilder<MediaDbContext>()
            .UseSqlite($"Data Source={_host.DbPath}").Options);
        // The blob root is the host's own blob folder, so the host's sweep can read the bytes.
        var blobs = new FileSystemBlobStore(Options.Create(new FileSystemBlobOptions { RootPath = Path.Combine(_host.Home, "blobs") }));
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // Ingest stores the PNG for tenant t1 as a pending asset. The sweep, which runs every
        // second under the fixture settings, then fills in its alt text.
        var asset = await new MediaAssetStore(db, blobs, http, NullLogger<MediaAssetStore>.Instance)
            .IngestAsync(new MemoryStream(InvoicePng), InvoicePng.Length, "image/png", "test", "t1", default);

        var alt = await _host.UntilAsync("the alt text", async () =>
        {
            await using var context = await db.CreateDbContextAsync();
            // Each poll opens a new untracked context, so it sees the row as the host last wrote
            // it.
            var row = await context.Assets.AsNoTracking().SingleAsync(a => a.Id == asset.AssetId);
            return row.AltTextStatus == MediaAltTextStatus.Done ? row.AltText : null;
        });
        // The description gives the image size and its byte count.
        Assert.Equal("A 456×66 PNG image (319 bytes).", alt);
    }

    [Fact]
    public async Task Tesseract_reads_the_text_of_an_event_image_into_the_triage_prompt()
    {
        // A local HTTP listener on a free port serves the invoice PNG for any path until it stops
        // listening.
        using var images = new HttpListener();
        var port = RunningHost.FreePort();
        images.Prefixes.Add($"http://127.0.0.1:{port}/");
        images.Start();
        // The serving loop runs in the background, and the listener is disposed when the test
        // ends.
        _ = Task.Run(async () =>
        {
            while (images.IsListening)
            {
                var context = await images.GetContextAsync();
                context.Response.ContentType = "image/png";
                await context.Response.OutputStream.WriteAsync(InvoicePng);
                context.Response.Close();
            }
        });

        // The heartbeat carries the image URL as an attachment. The log line awaited below shows
        // the text read from that image.
        await _host.SimulateHeartbeatAsync(new
        {
            summary = "Scanned invoice arrived", entityKey = "doc:invoice-4711", attachmentUrl = $"http://127.0.0.1:{port}/invoice.png",
        });
        // Triage falls back to the VLM endpoint for its model; that stand-in answers with what it read.
        await _host.WaitForLogAsync("Extracted text from images: - simulated attachment: INVOICE 4711");
    }

    private Task<JsonElement> Tool(string name, object? arguments = null) => _host.CallToolOkAsync(name, arguments);

    /// <summary>
    /// Item and Items read a tool result's single item or its item list.
    /// </summary>
    private static JsonElement Item(JsonElement result) => result.GetProperty("item");

    private static List<JsonElement> Items(JsonElement result) => result.GetProperty("items").EnumerateArray().ToList();

    /// <summary>One host for the class, with every plugin server pointed at one stand-ins app.</summary>
    public sealed class Fixture : StandInsHostFixture
    {
        /// <summary>
        /// The cached binding task, so every test shares one bound chat.
        /// </summary>
        private Task<long>? _bound;
        private HttpClient? _client;

        /// <summary>
        /// Created on first use against the server's URL and disposed with the fixture.
        /// </summary>
        public HttpClient StandIns => _client ??= new HttpClient { BaseAddress = new Uri(StandInsUrl) };
        /// <summary>
        /// A random numeric prefix gives each fixture its own bot path on the server, so chats from
        /// earlier runs stay separate.
        /// </summary>
        public string BotToken { get; } = $"{Random.Shared.Next(100000, 999999)}:stand-in";

        /// <summary>
        /// Every plugin endpoint points at the same server. Telegram uses polling, and the alt-text
        /// worker starts at once and sweeps every second.
        /// </summary>
        protected override Dictionary<string, string?> Settings => SettingsOn(StandInsUrl);

        private static Dictionary<string, string?> SettingsOn(string url) => new()
        {
            ["Plugins:GitHub:ApiBaseUrl"] = url,
            ["Plugins:GoogleDrive:Enabled"] = "true",
            ["Plugins:GoogleDrive:ApiBaseUrl"] = url,
            ["Plugins:Mail:Enabled"] = "true",
            ["Plugins:Mail:GraphBaseUrl"] = url + "/graph",
            ["Plugins:Mail:GmailBaseUrl"] = url + "/gmail",
            ["Plugins:Telegram:ApiBaseUrl"] = url + "/telegram",
            ["Plugins:Telegram:Transport"] = "Polling",
            ["Plugins:Telegram:BotUsername"] = "valravan_test_bot",
            ["ConnectionStrings:Redis"] = HostRedis.On(HostRedis.PluginServers),
            ["Embeddings:Provider"] = "tei",
            ["Plugins:TEI:Endpoint"] = url + "/",
            ["Plugins:TEI:RerankEndpoint"] = url,
            ["Plugins:VLM:Endpoint"] = url,
            ["Plugins:Whisper:Endpoint"] = url + "/whisper",
            ["Plugins:Tesseract:Endpoint"] = url + "/tesseract",
            ["Workers:MediaAltText:StartupDelaySeconds"] = "0",
            ["Workers:MediaAltText:IntervalSeconds"] = "1",
        };

        public override async Task DisposeAsync()
        {
            await base.DisposeAsync();
            _client?.Dispose();
        }

        public async Task PutAsync(string path, object body)
        {
            using var response = await Host.Http.PutAsJsonAsync(path, body);
            // The response body becomes the failure message.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>Puts a file in the Drive stand-in the way a user would (simple upload); returns its id.</summary>
        public async Task<string> UploadAsync(string name, string mimeType, string content)
        {
            // A simple media upload: the name and mime type travel in the query string and the
            // body is the file content.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/upload/drive/v3/files?uploadType=media&name={name}&mimeType={mimeType}")
            {
                Content = new StringContent(content),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", "ya29.test") },
            };
            using var response = await StandIns.SendAsync(request);
            // The server's reply holds the new file id.
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        }

        /// <summary>
        /// Lists the chat's messages as the server holds them.
        /// </summary>
        public async Task<List<JsonElement>> ChatAsync(long chat) =>
            (await StandIns.GetFromJsonAsync<JsonElement>($"/telegram/bot{BotToken}/chats/{chat}")).EnumerateArray().ToList();

        /// <summary>
        /// The user's bot token is saved, a bind code is requested, and the user sends it to the bot
        /// from a new private chat; done once the bot has confirmed in that chat.
        /// </summary>
        public Task<long> BoundChatAsync() => _bound ??= BindAsync();

        private async Task<long> BindAsync()
        {
            // The bot token is stored first so the Telegram plugin polls this bot.
            await PutAsync("/api/plugins/telegram/credentials", new { pluginKey = "telegram", values = new { botToken = BotToken } });
            var bind = await Host.CallToolAsync("telegram_channel_bind_request");
            var code = bind.GetProperty("item").GetProperty("bindCode").GetString();
            // A random chat id gives a chat with no earlier messages.
            var chat = Random.Shared.NextInt64(1_000_000, 9_000_000);
            (await StandIns.PostAsJsonAsync($"/telegram/bot{BotToken}/chats/{chat}?username=ana", new { text = "/start " + code })).EnsureSuccessStatusCode();
            // Any message in the chat counts as the bot's confirmation. The empty string is a
            // non-null result that ends the wait.
            await Host.UntilAsync("the bot to confirm the bind", async () => (await ChatAsync(chat)).Count > 0 ? "" : null);
            return chat;
        }
    }
}
