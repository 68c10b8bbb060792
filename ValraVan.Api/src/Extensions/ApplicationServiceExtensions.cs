using Dispatch.Modules;
using FluentValidation;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Sqlite;
using ValraVan.Api.A2A;
using ValraVan.Api.Lifecycle;
using ValraVan.Api.Services;
using ValraVan.Api.Validation;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Application.Actions;
using ValraVan.Application.Audio;
using ValraVan.Application.Extensions;
using ValraVan.Application.Focus;
using ValraVan.Application.Heartbeat;
using ValraVan.Application.Inbox;
using ValraVan.Application.Inbox.Adapters;
using ValraVan.Application.Inbox.Escalation;
using ValraVan.Application.Lifecycle;
using ValraVan.Application.Validation;
using ValraVan.Application.Versioning;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;
using ValraVan.CollectiveOps.Infrastructure.Postgres.Extensions;
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Repositories;
using ValraVan.Entities.Abstractions;
using ValraVan.Hosting;
using ValraVan.Infrastructure.Attachments;
using ValraVan.Infrastructure.Focus;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Infrastructure.Lifecycle;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Infrastructure.Sync;
using ValraVan.Infrastructure.Validation;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;
using ValraVan.Lifecycle.Application.Extensions;
using ValraVan.Lifecycle.Application.Schemes;
using ValraVan.Lifecycle.WorkflowBridge;
using ValraVan.Media.Infrastructure.Postgres;
using ValraVan.Media.Infrastructure.Postgres.Extensions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Services;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.Inbox;
using ValraVan.Plugin.Host.Operations;
using ValraVan.Predicates;
using ValraVan.Validation.Application;
using ValraVan.Workers;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Adapters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Serilog;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Application-layer DI registrations: command/query handlers, validators,
/// inbox, versioning, lifecycle and plugin services.
/// </summary>
public static class ApplicationServiceExtensions
{
    /// <summary>
    /// Registers ValraVan application services in the DI container.
    /// </summary>
    public static void AddApplicationServices(this WebApplicationBuilder builder)
    {
        // Infrastructure first — downstream registrations depend on it.
        builder.AddInfrastructureServices();

        // Application logic next — durable bus, handlers, resilience pipeline etc.
        builder.Services.AddValraVanApplicationServices();

        // Background-worker colocation. Under Hosting:Profile=Standalone ×
        // DataStore=Sqlite the app is a single process and the EF Core
        // in-memory bus cannot cross a process boundary — a separate
        // Workers.Host or a co-resident sweeper could never reach the API's
        // publisher/subscriber registry. On that config the workers are forced
        // co-resident regardless of the knob, which becomes a declaration of
        // what the runtime already decided rather than a switch to miss.
        var coLocated = WorkerColocation.AreCoLocated(builder.Configuration);
        // Only logs when colocation overrides an explicit false or absent Workers:RunInProcess;
        // the registration below keys off coLocated alone, so the config value never suppresses
        // in-process workers once AreCoLocated returns true.
        if (coLocated && !builder.Configuration.GetValue<bool>("Workers:RunInProcess"))
            Log.Information(
                "Standalone profile: forcing Workers:RunInProcess=true — the in-memory bus cannot " +
                "span processes, so background workers must be co-resident with the API.");

        // The branch depends solely on WorkerColocation.AreCoLocated. Setting
        // Workers:RunInProcess=true without a colocated profile does not register workers here;
        // the else branch logs that a separate host is expected.
        if (coLocated)
        {
            // Runs after AddValraVanApplicationServices so the workers resolve the bus and
            // handlers registered above them.
            builder.Services.AddValraVanWorkers(builder.Configuration); // in-process fallback (colocated profile)
            Log.Information("Background workers registered IN-PROCESS (Workers:RunInProcess=true)");
        }
        else
        {
            // With no in-process workers, nothing in this process drains worker-owned queues; a
            // separate Workers.Host must be running against the same store.
            Log.Information("Background workers NOT registered in-process; expecting separate Workers.Host container");
        }

        // Plugin services (credential broker, sandbox, container execution)
        builder.AddPluginServices();

        // Plugins (manifest-declared typed-command actions + envelope translator)
        // contribute to the same collections the hand-rolled providers populated.
        builder.AddPluginContributions();

        // Validators — application and API assemblies, applied to every MVC
        // action through the FluentValidation filter.
        builder.Services.AddValidatorsFromAssemblyContaining<CreateExperienceValidator>();
        // Scans the API assembly as well as the application assembly, so validators defined beside
        // the filter are picked up too. A type with validators in both assemblies gets all of
        // them.
        builder.Services.AddValidatorsFromAssemblyContaining<FluentValidationFilter>();
        // The filter is registered scoped and then added through AddService, so MVC resolves it
        // from the request scope and it can take scoped dependencies.
        builder.Services.AddScoped<FluentValidationFilter>();
        builder.Services.Configure<MvcOptions>(options =>
            options.Filters.AddService<FluentValidationFilter>());

        // Scoped, so one store instance, and whatever DbContext it holds, lives for a single
        // request.
        builder.Services.AddScoped<ValraVan.Application.Abstractions.Inbox.IInboxService, PostgresInboxStore>();
        // Binds the whole "Inbox" section; the aggregate resolver below binds the nested
        // "Inbox:AggregateResolver" section separately.
        builder.Services.Configure<InboxRulesOptions>(builder.Configuration.GetSection("Inbox"));
        // Singleton stores are resolved once for the host lifetime and must not capture a
        // request-scoped DbContext.
        builder.Services.AddSingleton<IInboxRuleStore, EfCoreInboxRuleStore>();
        builder.Services.AddSingleton<IInboxEventTypeOverrideStore, EfCoreInboxEventTypeOverrideStore>();
        // Focus attachments — the one durable per-focus extension point plugins
        // use to keep controls and show things.
        builder.Services.AddSingleton<IFocusAttachmentStore, EfCoreFocusAttachmentStore>();
        // Singleton engine: any per-request state it needs has to come through its call arguments,
        // not through constructor injection of scoped services.
        builder.Services.AddSingleton<ValraVan.Application.Inbox.IInboxRuleEngine, ConfigInboxRuleEngine>();
        // Scoped so each call gets its own DbContext — it queries the shared rule
        // store at both listing and execution time.
        builder.Services.AddScoped<InboxActionCatalogue>();
        // The inbox's own fields, contributed to the field catalogue like any
        // other field source.
        builder.Services.AddSingleton<IInboxFieldSource, InboxOwnFields>();
        // The inbox's native ingest actor: presents the configured
        // Inbox:ImportActorUserId under the singleton-GlobalAdmin model. The core
        // ACCEPTS attribution; it never names which account to attribute to.
        builder.Services.AddSingleton<IInboxIngestActor, ConfiguredInboxIngestActor>();
        // Post-projection view replication — write-ahead-log standard model:
        // the insert above is the commit point, this publish is the
        // asynchronous apply to the derived view.
        builder.Services.AddHostedService<InboxViewReplicationService>();
        // Sync-intent handler for inbox collectives: a DURABLE
        // hook — the committed intent is the apply's checkpoint, re-done on
        // worker start until it lands. Proves the named-intent contract
        // end-to-end (producer → SQLite → host-side apply), handing the
        // remaining domains their blueprint.
        builder.Services.AddScoped<ISyncIntentHandler, InboxOperationSyncHandler>();
        // The core's typed inbox read-model — cuts the field
        // catalogue's dependency on the neighbourhood actions assembly,
        // the last production source of that type now routed through here.
        builder.Services.AddSingleton<IInboxFieldCatalog, InboxFieldCatalog>();
        // The Inbox is the main unit of work: it owns its cases and its quick
        // actions, and declares the channels collectives arrive by.
        builder.Services.AddDispatchModules();
        // The producer is scoped, so hosted services or singletons that publish inbox items must
        // create a scope to resolve it.
        builder.Services.AddScoped<IInboxProducer, PostgresInboxProducer>();

        // Migrate pre-taxonomy inbox item metadata to the taxonomy's canonical
        // `gfal/presenter` tag — a one-time sweep over commit history.
        builder.Services.AddHostedService<InboxPresenterMigrationService>();

        // Surface GitHub child aggregates (Issues / PRs / CI / Discussions) as normal
        // Inbox items — a one-time-per-config-signature idempotent migration.
        builder.Services.AddHostedService<GitHubChildAggregateMigrationService>();

        // Significance classifier (ADR 0013): the ONE
        // policy seam deciding which atoms are Meaningful/Critical. Plugin-
        // extensible via IInboxEventSignificanceContributor; configured mappings
        // come from the InboxEventType entity and are loaded at startup.
        builder.Services.AddSingleton<IInboxEventSignificanceClassifier,
            ValraVan.Application.Inbox.ConfigurableInboxEventSignificanceClassifier>();

        // Aggregate bucketing read side (replaces PeerBuckets — see §28 / 28c).
        builder.Services.AddScoped<IInboxAggregateStore, PostgresInboxAggregateStore>();
        // Version-rule store + resolver singletons.
        builder.Services.AddSingleton<IVersionRuleStore, PostgresVersionRuleStore>();
        // Both the rule store and the resolver are singletons, so the resolver can hold the store
        // directly without a scope.
        builder.Services.AddSingleton<IVersionRuleResolver, VersionRuleResolver>();

        // Version ledger: repository, bump trigger, bump signal providers (ADR 0036).
        builder.Services.AddScoped<IVersionLedgerRepository, EfCoreVersionLedgerRepository>();
        // Scoped because it depends on the scoped ledger repository registered just above.
        builder.Services.AddScoped<IVersionBumpTrigger, VersionBumpTrigger>();
        // These four are resolved together as IEnumerable<IBumpSignalProvider> in registration
        // order, so the trailing order numbers hold only while these lines stay in this sequence.
        builder.Services.AddSingleton<IBumpSignalProvider, InboxEventBumpSignalProvider>();         // order 0
        builder.Services.AddSingleton<IBumpSignalProvider, ConventionalCommitsBumpSignalProvider>(); // order 1
        builder.Services.AddSingleton<IBumpSignalProvider, LabelDrivenBumpSignalProvider>();        // order 2
        builder.Services.AddSingleton<IBumpSignalProvider, ManualBumpSignalProvider>();             // order 3

        // Versioning policy store — persists ProjectVersioningPolicy rows (ADR 0039).
        builder.Services.AddSingleton<IVersioningPolicyStore, PostgresVersioningPolicyStore>();

        // Config-driven policy loader — reads Versioning:Policies Option A seed config on startup.
        builder.Services.AddSingleton<IVersioningPolicyConfigLoader, VersioningPolicyConfigLoader>();

        // Anchor-enforcement guard: the gating layer for the immutable
        // immutable-artefact annotations (ADR 0036 amendment "Immutable anchor").
        // GuardOptions no longer carries the anchor registry
        // (it travels in every IAnchorEscalationRequest). The worker still takes
        // the options for MaxWorkers capacity enforcement at startup.
        builder.Services.Configure<VersionAnchorGuardOptions>(
            builder.Configuration.GetSection("Workers:VersionAnchorGuard"));
        // The guard options are bound above from Workers:VersionAnchorGuard and read by the worker
        // for its capacity limit at startup.
        builder.Services.AddScoped<IVersionAnchorGuard, VersionAnchorGuardService>();

        // Version-publish gating — a version intended for release opens a gated
        // collective and resolves on approval (ADR 0036 / ADR 0040).
        builder.Services.AddScoped<IVersionPublishService, VersionPublishService>();

        // First-class major-bump Action (ADR 0040): gated
        // 'version bump to major' through the standard inbox collective path.
        builder.Services.AddScoped<IMajorBumpService, VersionMajorBumpService>();

        // Graduation strategies — prerelease→stable transition, explicit user intent
        // 'tag-only' is registered as an alias so repos that
        // carry that value in ProjectVersioningPolicy.GraduationStrategy resolve
        // correctly without a DB migration. IGraduationStrategy is an open-generic-style
        // DI pattern resolved via IEnumerable<IGraduationStrategy>.
        builder.Services.AddScoped<IGraduationStrategy, MajorBranchGraduationStrategy>();
        // Two instances of one type, told apart only by strategyName. Consumers of
        // IEnumerable<IGraduationStrategy> pick a strategy by that name, so "trunk" and "tag-only"
        // act the same way.
        builder.Services.AddScoped<IGraduationStrategy>(sp => new TrunkGraduationStrategy(
            sp.GetRequiredService<IVersionLedgerRepository>(),
            sp.GetRequiredService<ILogger<TrunkGraduationStrategy>>(),
            strategyName: "trunk"));
        // The "tag-only" alias lets existing policy rows holding that value resolve without
        // rewriting stored data.
        builder.Services.AddScoped<IGraduationStrategy>(sp => new TrunkGraduationStrategy(
            sp.GetRequiredService<IVersionLedgerRepository>(),
            sp.GetRequiredService<ILogger<TrunkGraduationStrategy>>(),
            strategyName: "tag-only"));

        // Version scheme families — SemVer + CalVer pure-string parser/sorter/formatter
        // VersionSchemeResolver maps policy strings to IVersionScheme instances.
        builder.Services.AddSingleton<IVersionScheme, SemVerVersionScheme>();
        // Both schemes reach VersionSchemeResolver as an enumerable; a single IVersionScheme
        // injection would get only CalVer, the last one registered.
        builder.Services.AddSingleton<IVersionScheme, CalVerVersionScheme>();
        // The resolver maps policy strings to the scheme instances registered above.
        builder.Services.AddSingleton<IVersionSchemeResolver, VersionSchemeResolver>();

        // Versioning provider catalogue — per-ecosystem reader/writer/version-stager.
        builder.Services.AddScoped<IVersionChangelogService, ConventionalCommitsChangelogService>();
        // Two changelog services share one interface. Consumers of the enumerable get both in this
        // order; a single injection resolves the last one.
        builder.Services.AddScoped<IVersionChangelogService, ValraVan.Application.Inbox.VersionChangelogService>();
        // One provider per ecosystem, all resolved together; adding an ecosystem means adding
        // another line here.
        builder.Services.AddScoped<IVersioningProvider, DotNetVersioningProvider>();
        builder.Services.AddScoped<IVersioningProvider, NodeVersioningProvider>();
        builder.Services.AddScoped<IVersioningProvider, PythonVersioningProvider>();
        builder.Services.AddScoped<IVersioningProvider, RustVersioningProvider>();
        builder.Services.AddScoped<IVersioningProvider, JavaVersioningProvider>();
        builder.Services.AddScoped<IVersioningProvider, GoVersioningProvider>();

        // Project detection — file-signature-based clock-driven project attribution (ADR 0045).
        builder.Services.AddScoped<IProjectDetectionService, ProjectDetectionService>();

        // Per-project switched-on/off model (ADR 0039): repo-scoped default-attribution
        // rule + explicit opt-in allowlist.
        builder.Services.Configure<ValraVan.Application.Versioning.ProjectAttributionOptions>(
            builder.Configuration.GetSection("Versioning:PerProject"));
        // The service reads the Versioning:PerProject options bound just above.
        builder.Services.AddScoped<IProjectAttributionService, ProjectAttributionService>();

        // Configured aggregate resolver — the upheaval-proof second level.
        // Resolution belongs to the domain; the engine merely consults this
        // configuration. The order is explicit in the one config key that owns it.
        builder.Services.Configure<InboxAggregateResolverOptions>(
            builder.Configuration.GetSection("Inbox:AggregateResolver"));
        // Resolution order comes from the Inbox:AggregateResolver config section, not from
        // registration order.
        builder.Services.AddScoped<IInboxAggregateResolver, InboxAggregateResolver>();

        // Reconciliation sweep - catches PRs that closed before their
        // inbox item existed and marks them RequiresReview. Must run BEFORE
        // IInboxReconciler's cleanup path so no item is orphaned.
        builder.Services.Configure<InboxReconciliationOptions>(
            builder.Configuration.GetSection("Workers:InboxReconciliation"));
        // The comment above requires this sweep to run before the reconciler's cleanup. Nothing in
        // this registration enforces that order; it depends on the sweeper's own timing settings.
        builder.Services.AddHostedService<InboxReconciliationSweeper>();

        // Escalation notifier + lifecycle orchestration service.
        // Notifier wired into RunGfEscalationHandler; lifecycle service
        // wired into Inbox/Focus/Preferences API endpoints.
        // DbContext-scoped — the concrete
        // stays Postgres-typed; the abstraction is scoped so one instance (and one
        // DbContext) serves a whole API request.
        builder.Services.AddSingleton<ValraVan.Application.Abstractions.Inbox.Escalation.IEscalationNotifier, InboxEscalationNotifier>();
        // Scoped so one lifecycle service, and its DbContext, serves a whole request, while the
        // notifier above is a singleton shared across requests.
        builder.Services.AddScoped<IInboxLifecycleService, InboxLifecycleService>();

        // Escalation destination providers. Currently four
        // providers: gf-local (direct work package, room-as-WWW routing),
        // jira (external webhook returning external_id URL in ack),
        // jira-cross-channel (GF collective in jira_escalation channel,
        // GfCollectiveProjection lands in Jira backlog), and
        // github-cross-channel (GF collective in github_escalation channel,
        // GitHubIssueProjection lands in GitHub queue). Room picker routes
        // via Room.EscalationDestination; tenant default applies when null.
        builder.Services.AddScoped<IEscalationDestinationProvider, GfLocalEscalationProvider>();
        // All four providers are resolved as an enumerable, and routing picks one by destination
        // key. Removing a provider makes any room configured for it unroutable.
        builder.Services.AddScoped<IEscalationDestinationProvider, JiraEscalationProvider>();
        builder.Services.AddScoped<IEscalationDestinationProvider, JiraCrossChannelEscalationProvider>();
        builder.Services.AddScoped<IEscalationDestinationProvider, GitHubCrossChannelEscalationProvider>();

        // Multi-aggregate classification service. Cross-aggregate
        // dedup of watcher cards replacing the earlier inline heuristic. Used by
        // HeartbeatAggregator (Watcher group, novelty tier) and
        // InboxOfferStore.ListAsync terminal filter (closed/merged/dismissed
        // visibility). Schema amendments: GitHubIssue.State/ClosedAt;
        // JiraIssueProjection.IsTerminal/ResolvedAt (nullable for back-compat,
        // hydrated by handler following the canonical RunGfKeyHelper pattern).
        builder.Services.AddScoped<IInboxClassificationService, InboxClassificationService>();

        // Chunked-resumable startup backfill (ADR 0047) that populates
        // View.CanonicalTags from Scope.Type/ID for legacy registered metadata
        // items that lack them. Idempotent; converges across restarts.
        builder.Services.AddScoped<InboxCanonicalTagsBackfillService>();

        // Populates the body-projection sibling entities
        // (InboxMarkdownBody / InboxMedia / InboxCheckboxItem / InboxAsset).
        // Idempotent driver; runs after CanonicalTags backfill on startup.
        builder.Services.AddHostedService<InboxUnitOfWorkBackfillService>();

        // Backdate TriageFiller
        // SolutionPresence on OPEN inbox items so their age reflects the
        // merge time of the diff that introduced them (via git log -L).
        builder.Services.AddHostedService<TriageFillerSolutionBackfillService>();

        // Inbox aggregates resolution — plugins publish; host hydrates
        // IAggregateProjection and emits canonical IInboxAccepted for the
        // sentinel pipeline. See aggregates-hydration-research 2026-05-05.
        builder.Services.AddScoped<
            Dispatch.IRequestHandler<FetchAggregateCommand, RemoteSnapshot>,
            FetchAggregateCommandHandler>();
        // Hosted services are singletons, so this consumer has to open scopes to reach the scoped
        // FetchAggregateCommand handler registered above.
        builder.Services.AddHostedService<PluginInboxConsumerHost>();
        // Hands the inbox events to every registered IInboxEventConsumer (ClickHouse projection…).
        builder.Services.AddHostedService<InboxEventConsumerHost>();

        // Default-focus hygiene agent — host worker that drops
        // OpenQuestions and cadence-phased NextMilestone from default focus.
        builder.Services.Configure<DefaultFocusHygieneOptions>(
            builder.Configuration.GetSection("Focus:Hygiene"));
        // The ignore store is a singleton and the processor is scoped, so the agent must create a
        // scope per run to get a processor.
        builder.Services.AddSingleton<IDefaultFocusHygieneIgnoreStore, DefaultFocusHygieneIgnoreStore>();
        builder.Services.AddScoped<DefaultFocusHygieneProcessor>();
        // The agent reads options bound from Focus:Hygiene.
        builder.Services.AddHostedService<DefaultFocusHygieneAgent>();

        // Lifecycle engine — ADR 0003. Scheme-agnostic entity-centric lifecycles.
        builder.Services.AddLifecycleEngine();
        // Composite entity store (code-defined schemes
        // first, DB scheme second). Registered AFTER AddLifecycleEngine so it
        // overrides the code-only default — every consumer (evaluator,
        // orchestrator, the lifecycle read endpoints) resolves durable schemes.
        builder.Services.AddCaseBackedLifecycleEngine();

        // Host-resident predicate core.
        // PredicateServiceCollectionExtensions.AddPredicateCore() owns rule evaluator + Infrastructure description.
        builder.Services.AddPredicateCore();

        // Dynamic validation — evaluates BuildFailure.is_blocking rows alongside PolicyRule on CaseResolutionIntent.
        builder.Services.AddSingleton<ValidationRuleEvaluator>();
        // Scoped store; the singleton ValidationRuleEvaluator above must not hold it directly.
        builder.Services.AddScoped<IValidationRuleStore, EfCoreValidationRuleStore>();
        builder.Services.AddScoped<ValidationRuleAuthoringService>();
        // Routes lifecycle-event payloads onto the GitHub cards (inbox items)
        // that one atom reached.
        builder.Services.AddScoped<IValidationTargetContributor>(sp =>
            new GitHubInboxValidationTargetContributor(
                "github-pr",
                sp.GetRequiredService<IDbContextFactory<ValraVanDbContext>>(),
                sp.GetRequiredService<ValraVan.Application.Inbox.IInboxFieldCatalog>()));
        // Fully qualified so it does not clash with a same-named type from the imported
        // namespaces.
        builder.Services.AddScoped<ValraVan.Workflow.Abstractions.Execution.ILifecycleValidationGate, ValidationLifecycleGate>();

        // Storage provider switch + dual publisher registration
        var storageProvider = builder.Configuration["Storage:Provider"];
        // Any value other than "Sqlite", in any letter case, including a missing key, selects
        // Postgres.
        bool useSqlite = string.Equals(storageProvider, "Sqlite", StringComparison.OrdinalIgnoreCase);

        // Resolved once: the CollectiveOps subsystem runs on the same database
        // as the host (its auth schema and the CollectiveOps schema +
        // repositories).
        var sqliteConnStr = builder.Configuration.GetConnectionString("Sqlite") ?? "Data Source=valravan.db";
        // Extra DbContext options for the shared `cops` schema when running SQLite —
        // teaches EF Core the SQLite column-type idioms (`timestamptz`/`uuid`) so the
        // modules' migrations apply to one file. Null on Postgres (native idioms).
        Action<Microsoft.EntityFrameworkCore.DbContextOptionsBuilder>? sqliteCopsOptions = useSqlite
            ? options => options.UseSqlite(sqliteConnStr).UseSqliteColumnTypeTranslation()
                // The modules' migrations were made on PostgreSQL, so a SQLite model never matches
                // their snapshot; without this EF refuses to apply them.
                .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
            : null;

        // On SQLite, CollectiveOps shares the host file and uses no separate context. On Postgres
        // a missing ConnectionStrings:Postgres fails startup here with an exception, not at first
        // query.
        var copsConnStr = useSqlite
            ? sqliteConnStr
            : builder.Configuration.GetConnectionString("Postgres")
              ?? throw new InvalidOperationException("ConnectionStrings:Postgres must be configured");
        // The CollectiveOps migrations run on either provider. The SQLite column-type options are
        // passed only on SQLite and are null on Postgres.
        builder.Services.AddCollectiveOpsPostgres(copsConnStr, autoMigrate: true, sqliteCopsOptions);

        // Same connection rule as CollectiveOps: one SQLite file for everything, or the Postgres
        // connection string, required.
        var mediaConnStr = useSqlite
            ? sqliteConnStr
            : builder.Configuration.GetConnectionString("Postgres")
              ?? throw new InvalidOperationException("ConnectionStrings:Postgres must be configured");
        // Media reuses the CollectiveOps SQLite options, so both modules' migrations apply to the
        // same file with the same column-type translation.
        builder.Services.AddMediaPostgres(mediaConnStr, separateDbContext: !useSqlite, sqliteCopsOptions);

        // Registered after AddCollectiveOpsPostgres, which supplies the storage these services
        // rely on.
        builder.Services.AddCollectiveOps();

        // ADR 0028 — fail-closed collective-op approval authorisation. The host has
        // no native approver source yet, so unlock approval is denied until callback RBAC exists.
        builder.Services.AddScoped<ICollectiveOpApprovalAuthorizer, NoApproverSourceCollectiveOpAuthorizer>();

        // ADR 0037: SLA-sweeper escalation for unlock approval collectives.
        // Options bind from Workers:CollectiveOpSweep; escalator resolves the room
        // name to RoomMembership user IDs.
        // TenantId is stamped at DI registration, mirroring AddCollectiveOps().
        builder.Services.AddOptions<CollectiveOpSweepOptions>()
            .Configure<IWorkspaceTenant>((o, workspace) =>
            {
                // Values are read when the options are first built, not from a bound section, so a
                // key absent from config takes the default written here.
                var section = builder.Configuration.GetSection("Workers:CollectiveOpSweep");
                o.Enabled = section.GetValue("Enabled", true);
                // With the defaults the sweep starts 90 s after launch, then runs every 300 s and
                // handles at most 200 items per pass.
                o.IntervalSeconds = section.GetValue("IntervalSeconds", 300);
                o.StartupDelaySeconds = section.GetValue("StartupDelaySeconds", 90);
                o.MaxPerSweep = section.GetValue("MaxPerSweep", 200);
                // The tenant comes from IWorkspaceTenant as resolved when the options are first
                // created.
                o.TenantId = workspace.TenantId;
            });
        // Scoped escalator used by the hosted sweeper, which needs its own scope to resolve it.
        builder.Services.AddScoped<ICollectiveOpEscalator, InboxCollectiveOpEscalator>();
        // The sweeper reads Enabled from the options; the default is true, so it runs unless
        // config turns it off.
        builder.Services.AddHostedService<CollectiveOpSweeper>();

        // Pack action dispatch path — synthesises ActionManifestInput from the
        // closed-literal QuickActionDefinition shape + routes via the ActionCatalog
        // (so swap-decisions, cool-down, credential-broker, snapshot-bundle machinery
        // all flow through) → ExecutionResultTranslator (terminal state → collective label).
        builder.Services.AddSingleton<IWorkflowOperationInvoker, PluginSandboxWorkflowInvoker>();
        // Every request through the named "lifecycle-webhook" client goes through the
        // connect-filtered handler; clients made outside this name do not get that filter.
        builder.Services.AddHttpClient("lifecycle-webhook")
            .ConfigurePrimaryHttpMessageHandler(
                () => A2AEgressGuard.CreateConnectFilteredHandler());
        // The sender is expected to use the named client configured above.
        builder.Services.AddScoped<IWebhookSender, SsrfGuardedWebhookSender>();
        // Jira (JiraIssue) and GitHub-Item (GhIssue + GhPr) schemes, each with
        // an inbox-backed status adapter over the scheme's state vocabulary —
        // every concern in the app surfaces lifecycle state as a first-class
        // object with its own vocabulary.
        void RegisterInboxScheme(LifecycleScheme scheme)
        {
            // Each call adds one more LifecycleScheme singleton and two adapters that share the
            // scheme's AdapterKey and state list.
            builder.Services.AddSingleton<LifecycleScheme>(_ => scheme);
            // The state ids are copied into a list here, once at registration, not read from the
            // scheme on each resolve.
            var vocab = scheme.States.Select(s => s.Id).ToList();
            var key = scheme.AdapterKey;
            // The same adapter type is registered under two interfaces as separate factories, so a
            // scope that resolves both gets two distinct instances.
            builder.Services.AddScoped<IEntityLifecycleAdapter>(sp => new InboxLifecycleStatusAdapter(
                key, vocab, sp.GetRequiredService<IDbContextFactory<ValraVanDbContext>>()));
            builder.Services.AddScoped<IEntityStatusAdapter>(sp => new InboxLifecycleStatusAdapter(
                key, vocab, sp.GetRequiredService<IDbContextFactory<ValraVanDbContext>>()));
        }
        // Each scheme needs a distinct AdapterKey for its adapters to be told apart among the
        // three.
        RegisterInboxScheme(JiraIssueScheme.Build());
        RegisterInboxScheme(GithubItemScheme.BuildIssue());
        RegisterInboxScheme(GithubItemScheme.BuildPr());
        // Collective lifecycle operations elect their members among the same status rows.
        builder.Services.AddScoped<ILifecycleCandidateSource, InboxLifecycleCandidateSource>();
        // The workflow effect executor looks status adapters up by key through this registry.
        builder.Services.TryAddScoped<IEntityStatusAdapterRegistry, EntityStatusAdapterRegistry>();
        // Alt-text enrichment sweep — IMAGE assets stuck in
        // pending/failed (e.g. AI runtime down at ingest) get re-queued here.
        builder.Services.Configure<MediaAltTextEnricherOptions>(o =>
        {
            // Read inline with defaults, like the CollectiveOps sweep: by default it starts after
            // 30 s, runs every 120 s and handles at most 20 assets per pass.
            var section = builder.Configuration.GetSection("Workers:MediaAltText");
            o.Enabled = section.GetValue("Enabled", true);
            o.IntervalSeconds = section.GetValue("IntervalSeconds", 120);
            o.StartupDelaySeconds = section.GetValue("StartupDelaySeconds", 30);
            o.MaxPerSweep = section.GetValue("MaxPerSweep", 20);
        });
        // The enricher reads Enabled from these options; the default is true.
        builder.Services.AddHostedService<MediaAltTextEnricher>();

        // Register the EF Core lifecycle scheme store under its
        // concrete type (a scoped service for any downstream users), then
        // override ILifecycleSchemeStore with a composite that concatenates
        // in-code schemes first, EF Core schemes second. Default behaviour
        // (no EF Core schemes registered) is identical to the bare code
        // store; EF Core schemes resolve cleanly without inbox/test breakage.
        builder.Services.AddScoped<EfCoreLifecycleSchemeStore>();
        // Register the narrow tenant-scoped seam directly to the EF Core
        // scheme store. EfCoreLifecycleSchemeStore already reads the ambient
        // IWorkspaceTenant tenant column internally — this seam exposes it
        // as ITenantScopedLifecycleSchemeStore for the tenant-governance read.
        builder.Services.AddScoped<ITenantScopedLifecycleSchemeStore>(
            sp => sp.GetRequiredService<EfCoreLifecycleSchemeStore>());
        // This must come after AddCaseBackedLifecycleEngine: it is the last ILifecycleSchemeStore
        // registration, so single-service resolution gets it. Code schemes are passed first and EF
        // Core schemes second.
        builder.Services.AddScoped<ILifecycleSchemeStore>(sp => new CompositeLifecycleSchemeStore(
            sp.GetRequiredService<CodeLifecycleSchemeStore>(),
            sp.GetRequiredService<EfCoreLifecycleSchemeStore>()));

        // Engine action evaluator. Resolves EffectClaims from a
        // ResolvedEffects via IEffectActionResolver, then walks the result
        // through the invoker. Wires the per-scheme Effects config
        // to actual quick action invocations.
        builder.Services.AddSingleton<LifecycleTriggerEvaluator>();

        // Mutation conflict detector. Redis-backed lock that
        // enforces at-most-one in-flight mutating action per room. See ADR 0044
        // (supersedes ADR 0025). The engine evaluator below is
        // the single path through which room sources fire actions.
        builder.Services.AddSingleton<IMutationConflictDetector, RedisMutationConflictDetector>();

        // CollectiveOps capabilities (ADR 0001 §3).
        // Configuration-driven: value comes from appsettings Transcription:* sections.
        builder.Services.Configure<TranscriptionOptions>(builder.Configuration.GetSection("Transcription"));
        // GetService, not GetRequiredService: the audio transcriber is optional and is passed as
        // null when it is not registered.
        builder.Services.AddSingleton<ITranscriptionService>(sp => new HostTranscriptionService(
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<TranscriptionOptions>>(),
            sp.GetRequiredService<ILogger<HostTranscriptionService>>(),
            sp.GetService<ValraVan.AI.Audio.IAudioTranscriber>()));  // DI-chain injection

        // Manifest-driven action provider. TryAdd lets existing provider
        // registrations win; manifest fills the gap for opt-in dry-run roles.
        builder.Services.AddSingleton<IPluginManifestOps, PluginManifestOps>();
        // TryAddEnumerable skips an implementation type already registered for IActionProvider, so
        // an earlier registration of the same provider type is kept, not duplicated.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionProvider, ManifestActionProvider>());
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionProvider, SystemToolActionProvider>());
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionProvider, CoreActionProvider>());

        // Roslyn-generated per-plugin action providers. Reads the IL trailer
        // appended by the source generator; TryAdd lets CoreAction / SlotAction /
        // TypedCommand / Manifest win for action ids they share. Launch /
        // resolver wiring still uses old providers; new ones are for the
        // provider-equivalence test and human inspection.
        builder.Services.AddSingleton<IPluginActionSource, GeneratedActionProviderSource>();
        // Activate the generated per-plugin IActionProvider classes.
        // TryAddEnumerable with lower precedence than CoreAction / SlotAction /
        // SystemToolAction so those win for shared ids.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionProvider, TypedCommandActionProvider>());
        // Must stay a singleton of ActionCatalog: the provenance registration below casts the
        // resolved instance to that concrete type.
        builder.Services.AddSingleton<IActionCatalog, ActionCatalog>();
        // The write-surface gate reads the catalogue through
        // this narrow read-only interface (two-factor: plugin code cannot write
        // affordances). The concrete registration above is the same instance.
        builder.Services.AddSingleton<IActionCatalogProvenance>(
            sp => (ActionCatalog)sp.GetRequiredService<IActionCatalog>());

        // Completion contract: the catalogue is discovery-first and
        // time-dependent — it must reflect the plugins actually loaded, which
        // happens after registration. ActionCatalogRefresher rebuilds it
        // whenever PluginLifecycleManager signals a load/unload, and once on
        // host start. Singleton-with-scope-per-call: resolved here, then taken
        // as a hosted service.
        builder.Services.AddSingleton<ActionCatalogRefresher>();
        // The factory returns the singleton registered above, so the hosted service and direct
        // consumers share one refresher, not two.
        builder.Services.AddHostedService<ActionCatalogRefresher>(sp =>
            sp.GetRequiredService<ActionCatalogRefresher>());

        // ADR 0003: the lifecycle engine resolves the declared effect
        // vocabulary — scheme source -> class rule -> command -> catalogued
        // action. Wired after IActionCatalog so trigger-state exit transitions
        // can invoke by command, not a hand-coded action string.
        builder.Services.AddSingleton<IEffectActionResolver, CatalogEffectActionResolver>();
    }
}
