/*
 * Tests the sync client. SyncAppender keeps a journal file of outgoing intents, compacted by key,
 * and a new appender on the same path reads it back. SyncPullService posts the pending entries to
 * a hub and passes the intents it returns to an ISyncIntentHandler resolved in a DI scope. Hub is
 * a fake handler that records the request and answers with a fixed object, and Clients builds
 * HttpClients over it. Options makes a new journal path on each call, so separate calls never
 * share a journal.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Infrastructure.Sync;
using ValraVan.Plugin.Abstractions;
using ValraVan.Tests.Infrastructure.Inbox;

namespace ValraVan.Tests.Infrastructure.Sync;

/// <summary>The outbound sync journal and one exchange with the hub that applies a device's inbox command.</summary>
public sealed class SyncTests
{
    /// <summary>
    /// Always hands back the same options. OnChange registers nothing and returns null.
    /// </summary>
    private sealed class Monitor(SyncPullOptions value) : IOptionsMonitor<SyncPullOptions>
    {
        public SyncPullOptions CurrentValue => value;
        public SyncPullOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<SyncPullOptions, string?> listener) => null;
    }

    /// <summary>
    /// A null baseUrl means there is no hub, and appending is then refused, as the end of the first
    /// test shows.
    /// </summary>
    private static SyncPullOptions Options(string? baseUrl = "http://hub.test") => new()
    {
        BaseUrl = baseUrl, Origin = "laptop", Token = "tok",
        JournalPath = Path.Combine(Path.GetTempPath(), $"vv-sync-{Guid.NewGuid():N}", "journal.jsonl"),
    };

    private static SyncAppender Appender(SyncPullOptions options) => new(new Monitor(options), new SyncWakeup(), NullLogger<SyncAppender>.Instance);

    /// <summary>
    /// Every intent is built at version 1, with its payload serialized using SyncIntent's JSON
    /// settings.
    /// </summary>
    private static SyncIntent Intent(string kind, string id, object payload) => new(kind, 1, id, JsonSerializer.SerializeToElement(payload, SyncIntent.Json));

    [Fact]
    public async Task The_journal_compacts_by_key_survives_a_restart_drops_what_the_hub_took_and_is_off_without_a_hub()
    {
        var options = Options();
        var journal = Appender(options);
        // Appending a2 under key item:a replaces the entry for a. A later reader therefore sees a2
        // and b, in that order, with a2's payload v = 2.
        Assert.True(await journal.AppendAsync(Intent("inbox.item.upserted", "a", new { v = 1 }), "item:a"));
        Assert.True(await journal.AppendAsync(Intent("inbox.item.upserted", "b", new { v = 1 }), "item:b"));
        Assert.True(await journal.AppendAsync(Intent("inbox.item.upserted", "a2", new { v = 2 }), "item:a"));

        // A new appender over the same file reads from disk, standing in for a restart.
        var pending = Appender(options).Pending();
        Assert.Equal(["a2", "b"], pending.Select(e => e.Intent.CommandId));
        Assert.Equal(2, pending[0].Intent.Payload.GetProperty("v").GetInt32());

        // Acknowledging a2's Seq removes it from the file, and the next reader finds only b.
        journal.Acknowledge(pending[0].Seq);
        Assert.Equal(["b"], Appender(options).Pending().Select(e => e.Intent.CommandId));
        Assert.False(await Appender(Options(baseUrl: null)).AppendAsync(Intent("x", "c", new { })));
    }

    private sealed class Hub(Func<string, object> answer) : HttpMessageHandler
    {
        public string? Body;
        public HttpRequestMessage? Seen;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen = request;
            Body = await request.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(answer(Body), SyncIntent.Json), Encoding.UTF8, "application/json"),
            };
        }
    }

    private sealed class Clients(HttpMessageHandler hub) : IHttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false, so the shared Hub outlives each client and keeps its Seen and
        /// Body.
        /// </summary>
        public HttpClient CreateClient(string name) => new(hub, disposeHandler: false);
    }

    private sealed class NoRules : IInboxRuleEngine
    {
        public InboxItemDraft Apply(InboxItemDraft draft, string tenantId) => draft;
    }

    [Fact]
    public async Task An_exchange_sends_the_journal_and_applies_a_devices_acknowledge_command_once()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var owner = ScopeContext.FromAuthenticated("u1", "t1");
        var itemId = await new PostgresInboxProducer(db.Factory, new NoRules(), NullLogger<PostgresInboxProducer>.Instance, errorDetector: db.ErrorDetector)
            .EmitAsync(owner, new InboxItemDraft { Title = "Build failed", Source = "ci" });
        var inbox = new PostgresInboxStore(db.Factory);

        var options = Options();
        var journal = Appender(options);
        // The journal holds one upsert before the exchange, and the hub always answers accepted =
        // 1.
        await journal.AppendAsync(Intent("inbox.item.upserted", "up-1", new { }));
        var command = Intent(InboxActionSyncHandler.IntentKind, "cmd-1", new { itemId, action = "ack" });
        var hub = new Hub(_ => new
        {
            accepted = 1,
            intents = new object[]
            {
                new { seq = 7, origin = "phone", intent = command with { TargetOrigin = "laptop" } },
                new { seq = 8, origin = "phone", intent = command with { CommandId = "cmd-2", TargetOrigin = "tablet" } },
            },
        });

        var actor = Microsoft.Extensions.Options.Options.Create(new SyncCommandActorOptions { TenantId = "t1", UserId = "u1" });
        var services = new ServiceCollection();
        services.AddScoped(_ => db.Factory.CreateDbContext());
        services.AddScoped<ISyncIntentHandler>(_ => new InboxActionSyncHandler(
            inbox, null!, null!, journal, actor, NullLogger<InboxActionSyncHandler>.Instance));
        await using var sp = services.BuildServiceProvider();
        var pull = new SyncPullService(sp.GetRequiredService<IServiceScopeFactory>(), new Clients(hub), journal, new SyncWakeup(),
            new Monitor(options), NullLogger<SyncPullService>.Instance);

        // The hub gives the same answer both times, yet the second exchange reports 0, so the
        // intents from the first exchange are not applied again.
        Assert.Equal(1, await pull.ExchangeOnceAsync(default));
        Assert.Equal(0, await pull.ExchangeOnceAsync(default));

        Assert.Equal("http://hub.test/api/sync/exchange", hub.Seen!.RequestUri!.AbsoluteUri);
        // The second request asks for intents after 8, so the cursor moved past the tablet-bound
        // intent as well.
        Assert.Contains("\"after\":8", hub.Body);
        Assert.Equal("acknowledged", (await inbox.GetByIdAsync(owner, itemId))!.Status, ignoreCase: true);
        // The only pending entry left is the outcome of cmd-1 with ok true, and the up-1 upsert is
        // gone from the journal.
        var outcome = Assert.Single(journal.Pending());
        Assert.Equal((InboxActionSyncHandler.OutcomeKind, "cmd-1", true),
            (outcome.Intent.Kind, outcome.Intent.CommandId, outcome.Intent.Payload.GetProperty("ok").GetBoolean()));
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The cursor is saved in SyncCursors under CursorOrigin with offset 8.
        Assert.Equal(8, (await ctx.SyncCursors.SingleAsync(c => c.Origin == SyncPullService.CursorOrigin)).Offset);
    }

    [Fact]
    public async Task A_detail_answer_goes_back_to_the_peer_that_asked()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        var itemId = await new PostgresInboxProducer(db.Factory, new NoRules(), NullLogger<PostgresInboxProducer>.Instance, errorDetector: db.ErrorDetector)
            .EmitAsync(ScopeContext.FromAuthenticated("u1", "t1"), new InboxItemDraft { Title = "Build failed", Source = "ci" });
        var journal = Appender(Options());
        var actor = Microsoft.Extensions.Options.Options.Create(new SyncCommandActorOptions { TenantId = "t1", UserId = "u1" });
        var handler = new InboxDetailSyncHandler(new PostgresInboxStore(db.Factory), null!, journal, actor,
            NullLogger<InboxDetailSyncHandler>.Instance);

        // The question comes from peer "phone", and the handler journals its answer.
        await handler.HandleAsync(Intent(InboxDetailSyncHandler.IntentKind, "ask-1", new { itemId = itemId.ToString() }), "phone", default);

        var answer = Assert.Single(journal.Pending()).Intent;
        Assert.True(answer.Payload.GetProperty("found").GetBoolean());
        // The answer reports the item as found and is addressed back to phone.
        Assert.Equal("phone", answer.TargetOrigin);
    }
}
