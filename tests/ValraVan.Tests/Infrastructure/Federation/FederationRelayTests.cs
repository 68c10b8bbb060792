/*
 * The inbox records each arrival by sender and message id, then drains arrivals through the
 * applier registered for their kind. A failed arrival waits for a backoff before it is retried,
 * and an arrival of unknown kind is dead-lettered. The approval-request applier files a landed
 * request as an item in the tenant's inbox. Outbound, RelayEndpointHandler maps requests onto the
 * configured relay base URL and adds its bearer secret. The contract store matches a send only
 * against a contract carrying both signatures whose permit covers that direction.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Inbox;
using ValraVan.Configuration.Abstractions;
using ValraVan.Federation;
using ValraVan.Infrastructure.Federation;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Secrets.Local;
using ValraVan.Tests.Infrastructure.Inbox;
using ValraVan.Tests.Storage.EfCore;

namespace ValraVan.Tests.Infrastructure.Federation;

/// <summary>The relay's inbound path (inbox → applier) and outbound gateway, as AddFederationRelay wires them.</summary>
public sealed class FederationRelayTests
{
    /// <summary>
    /// A fixed workspace for tenant t1 with no account details, registered once and exposed under
    /// both interfaces.
    /// </summary>
    private sealed class Workspace : IWorkspaceTenant, IJoinedAccount
    {
        public string? TenantId => "t1";
        public string? Name => null;
        public string? Email => null;
        public string? AccountId => null;
    }

    /// <summary>
    /// Passes drafts through unchanged, so the stored item is exactly what the applier produced.
    /// </summary>
    private sealed class NoRules : IInboxRuleEngine
    {
        public InboxItemDraft Apply(InboxItemDraft draft, string tenantId) => draft;
    }

    /// <summary>
    /// Wires a SQLite-backed inbox producer, the workspace and a local secret store in a unique
    /// temp file. The relay base URL is the only federation setting given, and AddFederationRelay
    /// must report that it registered the relay.
    /// </summary>
    private static ServiceProvider Host(MigratedSqlite db)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton(db.Factory);
        services.AddScoped(_ => db.Factory.CreateDbContext());
        services.AddSingleton<IInboxProducer>(new PostgresInboxProducer(db.Factory, new NoRules(), NullLogger<PostgresInboxProducer>.Instance, errorDetector: db.ErrorDetector));
        services.AddSingleton<Workspace>();
        services.AddSingleton<IWorkspaceTenant>(sp => sp.GetRequiredService<Workspace>());
        services.AddSingleton<IJoinedAccount>(sp => sp.GetRequiredService<Workspace>());
        services.AddSingleton<ISecretProvider>(new LocalSecretProvider(new LocalSecretStore(
            new LocalSecretOptions { FilePath = Path.Combine(Path.GetTempPath(), $"vv-fed-{Guid.NewGuid():N}.json") },
            new AesGcmSecretProtector(new byte[32]))));
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Federation:Relay:BaseUrl"] = "http://relay.test/",
        }).Build();
        Assert.True(services.AddFederationRelay(config));
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task A_landed_approval_request_is_applied_into_the_tenant_inbox_once()
    {
        await using var db = await MigratedSqlite.CreateAsync();
        await using var sp = Host(db);
        var body = new ApprovalRequestPayload("deploy?", "deploy v2", "o-1").ToBytes();

        using (var scope = sp.CreateScope())
        {
            var inbox = scope.ServiceProvider.GetRequiredService<FederationInbox>();
            // The same sender and message id land twice, and the assertions below find a single
            // inbox item.
            await inbox.LandAsync("gfk1:peer", [1], FederatedObjectTypes.ApprovalRequest.Kind, body, default);
            await inbox.LandAsync("gfk1:peer", [1], FederatedObjectTypes.ApprovalRequest.Kind, body, default);
        }

        await using var ctx = await db.Factory.CreateDbContextAsync();
        var item = await ctx.InboxItems.SingleAsync();
        // The category is derived from the sender, which lets the backlog count waiting items per
        // peer.
        Assert.Equal(("t1", FederationBacklog.CategoryFor("gfk1:peer"), "federation.approval_request"), (item.TenantId, item.Category, item.ContentType));
        Assert.StartsWith("gfk1:peer asks: deploy?", item.Title);
        using var check = sp.CreateScope();
        Assert.Equal(1, await check.ServiceProvider.GetRequiredService<IFederationBacklog>().CountWaitingAsync("t1", "gfk1:peer"));
    }

    /// <summary>
    /// Throws on the first call only; Calls counts every attempt, failed ones included.
    /// </summary>
    private sealed class Flaky(string kind) : IFederatedObjectApplier
    {
        public int Calls;
        public string Kind => kind;
        public Task ApplyAsync(FederatedArrival arrival, CancellationToken ct)
            => ++Calls == 1 ? throw new InvalidOperationException("backlog full") : Task.CompletedTask;
    }

    /// <summary>
    /// Time only moves when the test advances Now, so the retry backoff can be crossed without
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task An_arrival_whose_applier_throws_stays_queued_until_its_backoff_passes_and_an_unknown_kind_is_set_aside()
    {
        using var db = new SqliteDb();
        await using var ctx = db.NewContext();
        var applier = new Flaky("approval-request/1");
        var clock = new Clock();
        var inbox = new FederationInbox(ctx, [applier], NullLogger<FederationInbox>.Instance, clock);

        await inbox.LandAsync("gfk1:peer", [1, 2], "approval-request/1", [9], default);
        // No applier handles the kind memory/1.
        await inbox.LandAsync("gfk1:peer", [3], "memory/1", [9], default);
        Assert.True(await inbox.HasSeenAsync("gfk1:peer", [1, 2], default));
        // The first drain dispatches nothing: the approval applier throws and the unknown kind is
        // set aside.
        Assert.Equal(0, await inbox.DrainAsync(default));

        // Two minutes is enough to pass the backoff of the failed arrival.
        clock.Now += TimeSpan.FromMinutes(2);
        // The retry succeeds, so the applier has been called twice.
        Assert.Equal(1, await inbox.DrainAsync(default));
        Assert.Equal(2, applier.Calls);
        // Ordering by message type puts approval-request/1 before memory/1, matching Dispatched
        // then DeadLetter.
        var states = await ctx.Set<global::Dispatch.IO.InboxEntry>().OrderBy(e => e.MessageType).Select(e => e.Status).ToListAsync();
        Assert.Equal([global::Dispatch.IO.EntryStatus.Dispatched, global::Dispatch.IO.EntryStatus.DeadLetter], states);
    }

    /// <summary>
    /// Keeps the last request it saw and answers with the status given to it.
    /// </summary>
    private sealed class RelayStub(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen = request;
            return Task.FromResult(new HttpResponseMessage(status));
        }
    }

    /// <summary>
    /// Always returns the same options and never signals a change.
    /// </summary>
    private sealed class Monitor(RelayOptions value) : IOptionsMonitor<RelayOptions>
    {
        public RelayOptions CurrentValue => value;
        public RelayOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<RelayOptions, string?> listener) => null;
    }

    [Theory]
    [InlineData(HttpStatusCode.Accepted, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, true)]
    public async Task The_relay_gateway_posts_to_the_recipients_outbox_under_the_joined_relay_and_throws_on_refusal(HttpStatusCode status, bool refused)
    {
        var stub = new RelayStub(status);
        var options = new Monitor(new RelayOptions { BaseUrl = "http://relay.test/gf", BearerSecret = "s3" });
        // Requests are addressed relative to the placeholder base. The endpoint handler rewrites
        // them onto the configured BaseUrl and adds the bearer secret before the stub sees them.
        var http = new HttpClient(new RelayEndpointHandler(options) { InnerHandler = stub }) { BaseAddress = RelayEndpointHandler.Placeholder };
        var gateway = new RelayGateway(new HttpRelayClient(http), NullLogger<RelayGateway>.Instance);

        var route = gateway.RouteAsync(new FederationDispatch("gfk1:a/b", [1, 2, 3]), default);

        if (refused) await Assert.ThrowsAsync<FederationDeliveryException>(() => route);
        else await route;
        // The request is sent in both cases. The recipient "gfk1:a/b" becomes one escaped path
        // segment, ":" as %3A and "/" as %2F, under /gf/outbox.
        Assert.Equal("http://relay.test/gf/outbox/gfk1%3Aa%2Fb", stub.Seen!.RequestUri!.AbsoluteUri);
        Assert.Equal("s3", stub.Seen.Headers.Authorization!.Parameter);
    }

    [Fact]
    public async Task A_contract_recorded_by_halves_is_found_for_a_permitted_send_only()
    {
        using var db = new SqliteDb();
        await using var ctx = db.NewContext();
        var store = new FederationContractStore(ctx);
        var (a, b) = ("gfk1:alpha", "gfk1:beta");
        var kind = FederatedObjectTypes.ApprovalRequest.Kind;
        // Permits approval requests only from alpha to beta, valid from a minute ago until a day
        // ahead.
        var terms = FederationContract.Create(0, a, b, [new ContractPermit(kind, ContractDirection.AToB, null)],
            DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));

        // With only alpha's signature recorded, no send is allowed.
        await store.RecordAsync(terms with { SignatureA = [1] });
        Assert.Null(await store.FindForSendAsync(a, b, kind, DateTimeOffset.UtcNow));

        // Recording beta's half joins alpha's half into one fully signed contract, which is now
        // found for alpha to beta but not for beta to alpha.
        var id = await store.RecordAsync(terms with { SignatureB = [2] });
        Assert.True((await store.GetAsync(id))!.FullySigned);
        Assert.Equal(id, (await store.FindForSendAsync(a, b, kind, DateTimeOffset.UtcNow))!.Id);
        Assert.Null(await store.FindForSendAsync(b, a, kind, DateTimeOffset.UtcNow));
    }
}
