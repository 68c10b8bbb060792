/*
 * Tests two inbox parts. First, ConfigInboxRuleEngine routes ingested drafts using tenant rules
 * from TenantRules and one configured rule. Second, InboxLifecycleService acknowledges an
 * aggregate when wired through the real classification and resolver services, with an in-memory
 * aggregate store and an Outbox that records published events and audit rows. The routing cases
 * show how category and correlation are picked from matching rules. The lifecycle cases check what
 * one ack saves, publishes and audits, how write conflicts are retried, and that an unknown key is
 * refused.
 */
using Dispatch;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Audit;
using ValraVan.Application.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Taxonomy.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Application;

public class InboxServicesTests
{
    private static readonly ScopeContext Alice = ScopeContext.FromAuthenticated("alice", "t1");

    // ---- routing an ingested item: tenant rules first, then config rules ----

    private static IInboxRuleEngine RuleEngine()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddMemoryCache();
        // The named group "key" captured from the title fills "{key}" in the template. For
        // example, "ABC-7" becomes "jira:ABC-7".
        services.Configure<InboxRulesOptions>(o => o.Rules =
            [new InboxRuleEntry { Name = "jira", TitlePattern = @"(?<key>[A-Z]+-\d+)", CorrelationTemplate = "jira:{key}" }]);
        services.AddSingleton(PortFake.Of<IInboxRuleStore>(new TenantRules()));
        services.AddSingleton<IInboxRuleEngine, ConfigInboxRuleEngine>();
        return services.BuildServiceProvider().GetRequiredService<IInboxRuleEngine>();
    }

    /// <summary>
    /// For t1 pagerduty, "everything" matches first but is a View rule, and "outages" then sets
    /// "incident". Mail misses "outages" because that rule is limited to pagerduty. "Fix #42 before
    /// ABC-7" takes "gh:42" from the tenant rule ahead of the configured jira rule. "ABC-7 broke
    /// the build" has no "#n", so the configured rule gives "jira:ABC-7". Tenant t2 has no rules. A
    /// correlation already on the draft, "kept", is left as it is.
    /// </summary>
    [Theory]
    [InlineData("t1", "pagerduty", "Outage in eu-west", null, "incident", null)]
    [InlineData("t1", "mail", "Outage in eu-west", null, null, null)]
    [InlineData("t1", "github", "Fix #42 before ABC-7", null, null, "gh:42")]
    [InlineData("t1", "github", "ABC-7 broke the build", null, null, "jira:ABC-7")]
    [InlineData("t2", "pagerduty", "Outage in eu-west", null, null, null)]
    [InlineData("t1", "github", "Fix #42", "kept", null, "kept")]
    public void Ingested_drafts_get_category_and_correlation_from_the_first_matching_rule(
        string tenant, string source, string title, string? correlation, string? expectedCategory, string? expectedCorrelation)
    {
        var routed = RuleEngine().Apply(new InboxItemDraft { Title = title, Source = source, CorrelationId = correlation }, tenant);

        Assert.Equal((expectedCategory, expectedCorrelation), (routed.Category, routed.CorrelationId));
    }

    public sealed class TenantRules
    {
        /// <summary>
        /// Only tenant t1 gets rules, and they are listed in the order the cases above rely on.
        /// </summary>
        public IReadOnlyList<InboxRuleRecord> GetEnabledRules(string tenantId) => tenantId != "t1" ? [] :
        [
            new(Guid.NewGuid(), "everything", "[]", "[]", ".*", null, "View", "noise"),
            new(Guid.NewGuid(), "outages", "[\"pagerduty\"]", "[]", "(?i)outage", null, "CategoryMark", "incident"),
            new(Guid.NewGuid(), "issues", "[]", "[]", @"#(?<n>\d+)", "gh:{n}", "Correlation", ""),
        ];
    }

    // ---- lifecycle action on an aggregate, through the resolver as the host wires it ----

    private readonly Aggregates _store = new();
    private readonly Outbox _outbox = new();

    private IInboxLifecycleService Lifecycle()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddOptions<InboxAggregateResolverOptions>();
        services.AddSingleton(PortFake.Of<IInboxAggregateStore>(_store));
        services.AddSingleton(PortFake.Of<IPublisher>(_outbox));
        services.AddSingleton(PortFake.Of<IAuditLogger>(_outbox));
        services.AddSingleton(PortFake.Of<IPluginDispatcher>(new object()));
        services.AddSingleton(PortFake.Of<ITaxonomyRegistry>(new object()));
        services.AddScoped<IInboxClassificationService, InboxClassificationService>();
        services.AddScoped<IInboxAggregateResolver, InboxAggregateResolver>();
        services.AddScoped<IInboxLifecycleService, InboxLifecycleService>();
        // The classification, resolver and lifecycle services are scoped, so they are resolved
        // from a created scope.
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IInboxLifecycleService>();
    }

    [Fact]
    public async Task Acking_saves_then_publishes_and_audits_one_lifecycle_event()
    {
        var agg = await Lifecycle().AckAsync("GitHub:42", Alice, default);

        Assert.Equal(LocalStatus.Acked, agg.Lifecycle.Status);
        Assert.IsType<InboxAggregateAckedEvent>(Assert.Single(_store.SavedEvents));
        var published = Assert.Single(_outbox.Published);
        // The published Source is "github", lowercased from the snapshot's "GitHub", and the first
        // lifecycle action gets sequence 1.
        Assert.Equal(("GitHub:42", "github", InboxLifecycleAction.Acked, 1L), (published.AggregateKey, published.Source, published.Action, published.LifecycleSequence));
        // The same ScopeContext instance is passed through to the published event.
        Assert.Same(Alice, published.ActorScope);
        var audit = Assert.Single(_outbox.Audits);
        Assert.Equal((ActorType.User, "alice", "acked"), (audit.ActorType, audit.ActorId, audit.Operation));
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(3, false)]
    public async Task Write_conflicts_reload_and_retry_up_to_three_attempts(int conflicts, bool succeeds)
    {
        // ConflictsLeft 2 lets the third save succeed, while 3 makes all three attempts fail. In
        // both cases there are three loads, because each attempt reloads the aggregate.
        _store.ConflictsLeft = conflicts;

        var ack = Lifecycle().AckAsync("GitHub:42", Alice, default);

        // The ack task is already running; it is only awaited here, either directly or inside
        // ThrowsAsync.
        if (succeeds) await ack; else await Assert.ThrowsAsync<InboxAggregateConcurrencyException>(() => ack);
        Assert.Equal(3, _store.Loads);
        // Nothing is published when every save fails, so publishing happens only after a
        // successful save.
        Assert.Equal(succeeds ? 1 : 0, _outbox.Published.Count);
    }

    [Fact]
    public async Task An_unknown_aggregate_is_not_found()
        => await Assert.ThrowsAsync<AggregateNotFoundException>(() => Lifecycle().AckAsync("GitHub:404", Alice, default));

    public sealed class Aggregates
    {
        /// <summary>
        /// The id is static, so every Aggregates instance creates aggregates with the same id.
        /// </summary>
        private static readonly Guid Id = Guid.NewGuid();
        public int ConflictsLeft;
        public int Loads;
        public readonly List<InboxAggregateLifecycleDomainEvent> SavedEvents = [];

        public Task<InboxAggregate?> GetByKeyAsync(string tenantId, string key, CancellationToken ct)
        {
            Loads++;
            // Every load builds a new aggregate, so a retry starts again from a freshly loaded
            // aggregate. Any key other than "GitHub:42" returns null.
            return Task.FromResult(key != "GitHub:42" ? null : InboxAggregate.Create(
                Id, tenantId, key, "issue", new RemoteSnapshot { Title = "Crash", Source = "GitHub" }, DateTime.UtcNow));
        }

        public Task SaveLifecycleAsync(InboxAggregate agg, IEnumerable<InboxAggregateLifecycleDomainEvent> events, CancellationToken ct)
        {
            // The post-decrement compares before decrementing: starting at 2, the saves throw at 2
            // and 1 and succeed at 0.
            if (ConflictsLeft-- > 0) throw new InboxAggregateConcurrencyException(agg.Id.ToString(), agg.AggregateKey, 0, 1);
            SavedEvents.AddRange(events);
            return Task.CompletedTask;
        }
    }

    /// <summary>Records published envelopes and audit rows.</summary>
    public sealed class Outbox
    {
        public readonly List<InboxLifecycleEvent> Published = [];
        public readonly List<AuditEvent> Audits = [];

        public Task PublishAsync<T>(T message, CancellationToken ct) where T : class
        {
            // The message is cast to InboxLifecycleEvent, so publishing any other type throws
            // InvalidCastException.
            Published.Add((InboxLifecycleEvent)(object)message);
            return Task.CompletedTask;
        }

        public void Log(AuditEvent e) => Audits.Add(e);
    }
}
