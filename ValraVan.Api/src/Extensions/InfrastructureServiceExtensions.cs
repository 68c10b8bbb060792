using Dispatch.IO;
using Dispatch.IO.Backplane.Redis;
using Dispatch.IO.SignalR;
using Dispatch.IO.SSE;
using System.Threading.Channels;
using ValraVan.Application.Interfaces;
using ValraVan.Hosting;
using ValraVan.Infrastructure.Commit;
using ValraVan.Infrastructure.Plugins;
using ValraVan.Infrastructure.Preferences;
using ValraVan.Infrastructure.Replay;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Infrastructure.Stores;
using ValraVan.Infrastructure.Webhooks;
using ValraVan.Infrastructure.Audit;
using ValraVan.Infrastructure.Observability;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Extensions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using ValraVan.UI.Components.PluginPages.Renderers;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Api.A2A;
using ValraVan.Api.Inbox;
using ValraVan.Api.Services;
using ValraVan.Api.WebSocket;
using ValraVan.Infrastructure.Bridge;
using ValraVan.Infrastructure.Approval;
using ValraVan.Infrastructure.Consent;
using ValraVan.Infrastructure.Otp;
using ValraVan.Infrastructure.Heartbeat;
using ValraVan.Infrastructure.Localization;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Infrastructure.Focus;
using ValraVan.Infrastructure.Federation;
using ValraVan.UI.Abstractions.Navigation;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Application;
using ValraVan.Application.Audit;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Bridge;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Localization;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Application.Abstractions.Replay;
using ValraVan.Application.Abstractions.Services;
using ValraVan.Application.Abstractions.Webhooks;
using ValraVan.Application.Approval;
using ValraVan.Application.Focus;
using ValraVan.Application.Heartbeat;
using ValraVan.UI.Kit;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Application.Plugins.Services;
using ValraVan.Application.Services;
using ValraVan.SharedKernel.Documents;
using ValraVan.Plugin.Host.UI;
using ValraVan.Plugin.Telegram;
using StackExchange.Redis;
using Npgsql;
using ValraVan.Infrastructure;
using ValraVan.Plugin.Host.Consent;
using ValraVan.Workflow;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Serilog;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Extension methods for registering infrastructure services (Redis, locking, messaging, telemetry).
/// </summary>
public static class InfrastructureServiceExtensions
{
    /// <summary>
    /// Composition-root registration for the host. Order matters in several places: TryAdd*
    /// defaults must come before any plugin registration that should replace them, and
    /// PostConfigure callbacks run in the order they are registered.
    /// </summary>
    public static void AddInfrastructureServices(this WebApplicationBuilder builder)
    {
        // Registered first so that the shared services later lines resolve at runtime, such as
        // IConnectionMultiplexer for the audit logger, are already part of the collection.
        builder.Services.AddSharedInfrastructure(builder.Configuration);
        builder.Services.AddHostedService<Services.TelegramGatewayRegistrationService>();

        // Distributed cache for A2A task persistence and cross-node state
        builder.Services.AddStackExchangeRedisCache(options =>
        {
            // If the "Redis" connection string is missing, this assigns null and no error is
            // raised here. The failure only shows up when the cache is first used.
            options.Configuration = builder.Configuration.GetConnectionString("Redis");
            // Every cache key gets this prefix, so entries from this app stay apart from other
            // users of the same Redis instance.
            options.InstanceName = "ValraVan:";
        });

        // Agent endpoint registry (A2A integration) — MCP agents auto-
        // register on Initialize, TTL 180s, renewed on activity.
        builder.Services.AddAgentRegistryServices(builder.Configuration);
        builder.Services.Configure<AgentRegistryOptions>(builder.Configuration.GetSection(AgentRegistryOptions.SectionName));
        builder.Services.AddSingleton<ValraVan.Application.Abstractions.IAgentRegistry, RedisAgentRegistry>();

        // Tenant resolution — ASP.NET middleware → AsyncLocal TenantContext.
        // Tenancy is always on; TenantHostingOptions.ResolutionMode only controls
        // HOW the tenant is found (see ValraVan.Infrastructure.MultiTenant/tenancy-model.md).
        builder.Services.AddSingleton<ITenantContext, TenantContextAccessor>();
        // The "Tenant" section only controls how the tenant is found. Leaving it out does not turn
        // tenancy off.
        builder.Services.Configure<TenantHostingOptions>(
            builder.Configuration.GetSection("Tenant"));
        // Scoped, so every request gets its own resolver, while the ITenantContext accessor above
        // is shared process-wide.
        builder.Services.AddScoped<TenantResolver>();

        // Audit logging — dual-write: Redis for real-time, PostgreSQL for compliance
        builder.Services.AddRedisAuditLogging(builder.Configuration);
        // Registered as a concrete type so the composite factory below can resolve this same
        // singleton. Nothing else should build a second instance.
        builder.Services.AddSingleton<PostgresAuditLogger>();
        // Built by hand because the composite needs both sinks. The Redis logger is created
        // directly and not resolved, so this composite is the only place it exists. The Redis
        // logger is passed first and Postgres second.
        builder.Services.AddSingleton<IAuditLogger>(sp =>
        {
            // Relies on AddSharedInfrastructure or AddRedisAuditLogging having registered
            // IConnectionMultiplexer and RedisAuditLoggerOptions. If either is missing, the first
            // resolution of IAuditLogger throws.
            var redis = sp.GetRequiredService<IConnectionMultiplexer>();
            var redisOpts = sp.GetRequiredService<RedisAuditLoggerOptions>();
            var redisLogger = sp.GetRequiredService<ILogger<RedisAuditLogger>>();
            var redisAudit = new RedisAuditLogger(redis, redisOpts, redisLogger);
            var pgAudit = sp.GetRequiredService<PostgresAuditLogger>();
            return new CompositeAuditLogger(redisAudit, pgAudit);
        });
        // This is written at service-registration time, not when the first event is logged, so it
        // confirms the wiring only.
        Log.Information("Audit logging configured (Redis hot + Postgres durable)");

        // Capture the OIDC authentication event for the audit log. This
        // subscribes to the OpenIdConnect options event (the only place
        // claims like tenant_id are available) — not via filters (they
        // do not cross the minimal-API middleware boundary) and not via a
        // second hosted-service callback path. PostConfigure order is
        // registration order, so the host's own options run first and this
        // chains onto the already-registered OnTokenValidated.
        builder.Services.PostConfigure<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions>(
            "OpenIdConnect",
            o =>
            {
                // The existing handler is captured so it is chained and not replaced. Dropping
                // this would silently skip the host's own token validation logic.
                var prev = o.Events.OnTokenValidated;
                o.Events.OnTokenValidated = async ctx =>
                {
                    // The earlier handler runs first, so it can fail or change the principal
                    // before the login is recorded.
                    if (prev != null) await prev(ctx);
                    // A sign-in the earlier handler rejected is not recorded as a login.
                    if (ctx.Result?.Failure != null) return;
                    var auditLogger = ctx.HttpContext.RequestServices
                        .GetService<IAuditLogger>();
                    // GetService rather than GetRequiredService, so a container without an audit
                    // logger skips auditing and the login still goes through.
                    if (auditLogger == null) return;
                    // The principal can be null, which is why every claim read below uses
                    // null-conditional access.
                    var p = ctx.Principal;
                    auditLogger.Log(new AuditEvent
                    {
                        Action       = AuditAction.Login,
                        ActorId      = p?.FindFirst("email")?.Value
                                    ?? p?.FindFirst("sub")?.Value
                                    ?? "unknown",
                        ActorType    = ActorType.User,
                        TenantId     = p?.FindFirst("tenant_id")?.Value,
                        ResourceType = "session",
                        Source       = "oidc",
                        IpAddress    = ctx.HttpContext.Connection
                                         .RemoteIpAddress?.ToString(),
                        UserAgent    = ctx.HttpContext.Request.Headers.UserAgent.ToString()
                    });
                };
            });

        // User / plugin preferences — Redis-only, volatile by design
        builder.Services.AddSingleton<IUserPreferencesService, RedisUserPreferencesService>();
        // Adapts the preferences singleton above. Both are singletons, so the adapter never
        // captures a shorter-lived dependency.
        builder.Services.AddSingleton<INotificationPreferences, UserPreferencesNotificationAdapter>();
        builder.Services.AddSingleton<IPluginStateService, RedisPluginStateService>();

        // Plugin consent state (ValraVan.Application.Abstractions.Consent + ValraVan.Infrastructure.Consent)
        builder.Services.AddRedisConsentStore();
        // Plugin entitlement rule-edit audit (observability): durable GF_PluginConsentRuleEvent
        // rows. Additive on top of the Redis IConsentStore (which stays the runtime truth).
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.Consent.IConsentRuleEventSink,
            PostgresConsentRuleEventSink>();
        // This message describes the wiring only. It runs once at startup and does not check that
        // Redis or Postgres can be reached.
        Log.Information("Plugin consent store configured (Redis-backed, per-user per-tenant isolation; PG rule-event history)");

        // Scoped, so it must not be injected into any of the singletons registered in this method.
        builder.Services.AddScoped<IReplayJobService, ReplayJobService>();

        // Observability services (Prometheus + Loki)
        builder.Services.AddSingleton<IMetricsQueryService, PrometheusQueryService>();
        // Singletons, so any HTTP or client state these query services keep is shared across all
        // requests.
        builder.Services.AddSingleton<ILogQueryService, LokiLogService>();

        // Scoped service that uses the singleton validator below when saving. That direction is
        // allowed, since a singleton can be injected into a scoped service.
        builder.Services.AddScoped<IPluginCredentialService, PluginCredentialService>();
        // Plugin credential config validator used by PluginCredentialService on save.
        builder.Services.AddSingleton<IPluginCredentialValidator, PluginCredentialValidator>();

        // OTP verification (centralized, encrypted-at-rest, start-by-any-interface + complete-here)
        builder.Services.AddScoped<IOtpVerificationService, OtpVerificationService>();

        // Focus-memory command handler bridge (plugins write into their own focus)
        builder.Services.AddScoped<IFocusMemoryCommandHandler, FocusMemoryCommandTool>();
        // Plugin-facing command handlers are scoped, so every invocation sees the per-request
        // tenant context.
        builder.Services.AddScoped<IFocusCacheCommandHandler, FocusCacheCommandTool>();

        // Focus commit (immutable versioning) — coordinator primitive + Redis chain store.
        // Other committers (sagas, user, external) call IFocusCommitCoordinator directly.
        builder.Services.AddScoped<IFocusCommitCoordinator, FocusCommitCoordinator>();
        // Command wrapper over the scoped coordinator above. The chain store is scoped too, so
        // commit and storage share one request's lifetime.
        builder.Services.AddScoped<IFocusCommitCommandHandler, FocusCommitCommandTool>();
        // Scoped because a singleton consumer would capture the first request's tenant state.
        builder.Services.AddScoped<IFocusChainStore, FocusChainStore>();

        // Focus replay read path — manifest assembly for ops/training tooling.
        builder.Services.AddScoped<IFocusReplayReader, FocusReplayReader>();
        // Exposes the replay reader as a command. It needs the scoped reader registered just
        // above.
        builder.Services.AddScoped<IFocusChainCommandHandler, FocusChainCommandTool>();

        // Focus lifecycle authority — the single enforcement chokepoint (PD001 +
        // DF001/DF002). Registry = per-sub-agent (NEVER a tenant-wide default);
        // DefaultFocus = read-only tenant root-problem view; signal handlers bind
        // per-agent.
        builder.Services.AddSingleton<IDefaultFocusPolicy, DefaultFocusPolicy>();
        // The registry is a singleton, but its entries are kept per sub-agent. Nothing here
        // supplies a tenant-wide default focus.
        builder.Services.AddSingleton<IFocusRegistry, FocusRegistry>();
        // Ownership of each tenant's default focus is tracked in one place for the whole process.
        // It must stay a singleton so every resolver sees the same owners.
        builder.Services.AddSingleton<IDefaultFocusOwnerRegistry, DefaultFocusOwnerRegistry>();
        // Provides the read-only default-focus view. Its dependencies above must also be
        // singletons to avoid capturing scoped services.
        builder.Services.AddSingleton<IDefaultFocusProvider, DefaultFocusProvider>();
        // Redis-backed per-channel optional focus override (the IRC "/join" pin);
        // every channel gateway consults it for focus_id (with a
        // per-sender view for variant channels, e.g. a DM). Redis-only → volatile, not
        // subject to the PG-free-tier cap.
        builder.Services.AddSingleton<IChannelFocusPin, RedisChannelFocusPin>();
        // Desired-state focus resolution (pin › DF00x entity default › DF004 auto-mint),
        // shared by message ingress, webhook sessions, and the external transports.
        builder.Services.AddSingleton<IChannelFocusResolver, ChannelFocusResolver>();
        // Singleton. Anything it takes in the constructor must be a singleton as well, not one of
        // the scoped focus services above.
        builder.Services.AddSingleton<IFocusContributor, FocusContributor>();

        // Audit URL redaction for navigation entries.
        builder.Services.AddSingleton<IAuditUrlRedactor, AuditUrlRedactor>();

        // Inference event batching for the realtime focus gateway.
        builder.Services.AddSingleton<IInferenceEventBatcher>(sp =>
            new InferenceEventBatcher(
                sp.GetRequiredService<IFocusInferenceStore>(),
                sp.GetRequiredService<IGateway<FocusRealtimeEvent>>(),
                sp.GetRequiredService<ILogger<BridgeHandler>>()));

        // Agent tiers, credit ledger and pool scheduling.
        builder.Services.Configure<AgentTierOptions>(
            builder.Configuration.GetSection("AgentTiers"));
        // The credit ledger lives in Redis, so balances are shared across nodes and not held in
        // process memory.
        builder.Services.AddSingleton<IAgentCreditLedger, RedisAgentCreditLedger>();
        // The scheduler is a process-wide singleton, and the command handler below is scoped per
        // request on top of it.
        builder.Services.AddSingleton<IAgentPoolScheduler, AgentPoolScheduler>();
        // Scoped, so it runs per request and reads the tenant per call.
        builder.Services.AddScoped<IAgentPoolCommandHandler, AgentPoolCommandTool>();
        // Bound from "AgentUsagePolling". If the section is missing, the options keep their type's
        // default values.
        builder.Services.Configure<AgentUsagePollingOptions>(
            builder.Configuration.GetSection("AgentUsagePolling"));

        // Outbound A2A calls go through the connect-filtered egress handler.
        builder.Services.AddHttpClient("a2a")
            .ConfigurePrimaryHttpMessageHandler(() => A2AEgressGuard.CreateConnectFilteredHandler());
        // A named client with default settings. It does not use the A2A egress filter.
        builder.Services.AddHttpClient("github-cred-test");
        // A singleton that coordinates A2A tasks. Task state is kept outside the process, so every
        // node sees it.
        builder.Services.AddSingleton<IA2ATaskOrchestrator, RedisA2ATaskOrchestrator>();

        // Realtime transports (SSE + SignalR) with authenticated hubs by default.
        builder.Services.AddDispatchSse();
        // Must run after AddDispatchSse, so the inbox addressing is applied to the SSE services
        // already registered.
        InboxSseAddressing.Configure(builder.Services);
        // Both transports are registered, and a client may connect through either one.
        builder.Services.AddDispatchSignalR();
        // Hubs without an explicit mapping are rejected, and mapped hubs need an authenticated
        // caller unless they set their own policy.
        builder.Services.AddDispatchHubAuthorization(o =>
        {
            o.AllowUnmapped = false;
            o.DefaultPolicy = "Authenticated";
        });
        // The policy the hub's default names: any signed-in caller.
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy("Authenticated", policy => policy.RequireAuthenticatedUser());

        // Optional Redis backplane for cross-node realtime fan-out.
        var backplaneConn = builder.Configuration.GetConnectionString("RedisPubSub");
        // If no pub/sub connection string is set, the backplane is skipped and realtime pushes
        // reach only clients connected to the same node.
        if (!string.IsNullOrWhiteSpace(backplaneConn))
        {
            // The connection string is captured when registration runs. Later changes to
            // configuration do not affect it.
            builder.Services.AddDispatchBackplaneRedis(o => o.ConnectionString = backplaneConn);
        }

        // UI abstractions (authored ONCE, consumed by both ValraVan.UI.Web (InteractiveServer)
        // and ValraVan.UI.Maui (BlazorWebView)). The cross-render contracts —
        // routes, client/server DTOs, presenters — are runtime-free and may be
        // depended on freely, but the specific executing runtime must be
        // included exclusively at the composition root.
        //
        // IIdentityContext  — who is viewing (HttpContext user vs API-key claims).
        builder.Services.AddScoped<IIdentityContext, ServerIdentityContext>();

        // IAppConfiguration — display preferences + realtime endpoint.
        builder.Services.AddSingleton<IAppConfiguration, ServerAppConfiguration>();

        // MCP resource data services — scoped so each HTTP request gets its own instance.
        builder.Services.AddScoped<IUiAuditService, ServerAuditService>();
        // These UI data services are all scoped, so every HTTP request or MCP call gets an
        // instance tied to that request's tenant and identity.
        builder.Services.AddScoped<IUiLandscapeService, ServerLandscapeService>();
        builder.Services.AddScoped<IUiTaxonomyService, ServerTaxonomyService>();
        builder.Services.AddScoped<IUiDiagnosticsService, ServerDiagnosticsService>();
        builder.Services.AddScoped<IUiSearchService, ServerSearchService>();
        builder.Services.AddScoped<IUiGraphAdminService, ServerGraphAdminService>();
        builder.Services.AddScoped<IUiVersionService, ServerVersionService>();
        builder.Services.AddScoped<IUiReplayService, ServerReplayService>();

        // Agent coordination data services
        // IUiAgentService — MCP agent registration, capabilities, presence, discovery
        builder.Services.AddScoped<IUiAgentService, ServerAgentService>();
        // IUiFleetService — fleet agent heartbeat and work session persistence
        builder.Services.AddScoped<IUiFleetService, ServerFleetService>();
        // ISilentEventReadStore — read-only triage over the agent-silent rule's
        // OPEN events; discard/clear close a row via the SAME canonical transition
        // its manual close path executes (never a direct DB write).
        builder.Services.AddScoped<ISilentEventReadStore, EfCoreSilentEventReadStore>();
        // ISilentEventLog — the write side: the triage executor records each "silent" decision here.
        builder.Services.AddScoped<ISilentEventLog, EfCoreSilentEventLog>();
        // Scoped like the other UI data services, so heartbeat reads follow the caller's tenant.
        builder.Services.AddScoped<IUiHeartbeatService, ServerHeartbeatService>();
        // The system-state snapshot and the action executor the heartbeat triage handler takes;
        // both are process-wide (the executor opens a scope per action).
        builder.Services.AddSingleton<ValraVan.Application.Heartbeat.ISystemStateAggregator, SystemStateAggregator>();
        builder.Services.AddSingleton<ValraVan.Application.Heartbeat.ITriageActionExecutor, TriageActionExecutor>();
        // Inbox rule + EventType admin data services.
        builder.Services.AddScoped<IInboxRuleAdminStore, EfCoreInboxRuleAdminStore>();
        // The UI rule service relies on the scoped admin store registered just above. Both share
        // the request's database scope.
        builder.Services.AddScoped<IUiInboxRuleService, ServerInboxRuleService>();
        // Scoped for each request, in line with the rule-admin services around it.
        builder.Services.AddScoped<IUiEventTypeService, ServerEventTypeService>();
        // Scoped for each request, so automation rules are read under the caller's tenant.
        builder.Services.AddScoped<IUiAutomationRuleService, ServerAutomationRuleService>();
        // The EXECUTION seam for operator-defined Saga definitions: WEB+MCP. Resolves a
        // given saga_definition_id's persisted graph, binds it, and runs it through the
        // non-durable WorkflowEngine + PostgresWorkflowStore (no new entities — reuses
        // existing WF* tables + the SAME shared WorkflowBinding the ValidateGraph tool binds with).
        builder.Services.AddScoped<IUiSagaService, InterpretedSagaService>();
        // TryAdd, so a TimeProvider registered earlier, for example a fake clock in tests, is kept
        // and not replaced.
        builder.Services.TryAddSingleton(TimeProvider.System);
        // Saga-definition catalog (SAGA001): GLOBAL IWorkflowStore READ + DRAFT edit + publish seam
        // (PD000 — HasQueryFilter-exempt; tenant filter applied at the service boundary).
        builder.Services.AddScoped<ISagaDefinitionStore, PostgresSagaDefinitionStore>();
        // Scoped. The tenant filter is applied at this service boundary because the store below it
        // ignores the global query filter.
        builder.Services.AddScoped<IUiSagaDefinitionService, ServerSagaDefinitionService>();
        // ISettingsService — SMTP / email configuration.
        builder.Services.AddScoped<IUiSettingsService, ServerSettingsService>();
        // User-selectable UI language preference.
        builder.Services.AddSingleton<ILanguagePreferences, EfCoreLanguagePreferences>();
        // The preferences store is a singleton, while language context is resolved for each
        // request or circuit.
        builder.Services.AddScoped<ILanguageContext, ServerLanguageContext>();
        // Registered as a concrete scoped type, so it picks up the request's language context.
        builder.Services.AddScoped<GfLocalizer>();
        // IUiInboxService — operator work queue (one entry point → many scenarios).
        builder.Services.AddScoped<IUiInboxService, ServerInboxService>();
        // INGRESS seam: operator agents write their Ask/Await reasoning as the SYSTEM
        // twin (a durable inbox item — Redis queue + EF rows) for the ACTING user
        // ($theUser). The RBAC gate sits above this (the tool checks Write).
        builder.Services.AddScoped<IInboxApprovalGate, InboxApprovalGate>();
        // IUiInboxLifecycleService — reassign / hold / release, and the cancel →
        // downstream orchestration trigger.
        builder.Services.AddScoped<IUiInboxLifecycleService, ServerInboxLifecycleService>();
        // IUiLifecycleActionService — canonical recorded operator lifecycle actions.
        builder.Services.AddScoped<IUiLifecycleActionService, ServerLifecycleActionService>();
        // IUiEscalationService — operator escalations.
        builder.Services.AddScoped<IUiEscalationService, ServerEscalationService>();
        // IUiDefaultFocusPromotionService — default-Focus promotion — PD001:
        // the entitlement snapshot is tenant-scoped and the promotion MINTS a Focus, so this
        // is SCOPED and reads the tenant per call (host OR ambient principal) during a dispatch
        // that runs under the per-invocation tenant identity. See DefaultFocusPromotionCore.
        builder.Services.AddScoped<IUiDefaultFocusPromotionService, ServerDefaultFocusPromotionService>();
        // IUiPluginConfigService — per-plugin notification + webhook config persistence.
        builder.Services.AddScoped<IUiPluginConfigService, ServerPluginConfigService>();
        // IUiEdgeLocationService — hierarchy-aware fleet location view (InferenceNode).
        builder.Services.AddScoped<IUiEdgeLocationService, ServerEdgeLocationService>();
        // Scoped, like the other workflow UI services.
        builder.Services.AddScoped<IUiWorkflowService, ServerWorkflowService>();

        // Inbox thread → workflow correlation lookup: populates the
        // InboxView "Worflow" tab via the messageThreadId→workflowId map the
        // runtime maintains (transport key "message:<runtimeMessageId>").
        builder.Services.AddScoped<IInboxThreadWorkflows, InboxThreadWorkflowLookup>();

        // Evidence Drawer — native "Related Knowledge": file-system
        // documents whose path/title/frontmatter/body match a runtime element's
        // identity keys or its Focus Scope. Scoped: the resolver reads the
        // per-call ambient tenant principal (PD001). The trace tab keeps reading
        // the workflow's own elements (Knowledge Topology context table null today).
        builder.Services.AddScoped<IInboxRelatedKnowledge, InboxRelatedKnowledgeLookup>();

        // Taxonomy plugin agent heartbeat triage (spec docs/development/agent-heartbeat-triage.md).
        // The orchestrator is a host-core service (AzureDevOps precedent); the plugin FEEDS it via
        // its own IHeartbeatTriagePipeline (registered by the plugin's DI extension below).
        // TryAdd* = the host-pre-registered default; a plugin's TryAddSingleton or the explicit
        // Add* after it wins last (IHeartbeatTriageRuntime is TryAdd*-defaulted HERE, where the
        // orchestrator's scoped deps ARE registered; the plugin's explicit Add* overrides it).
        builder.Services.AddMemoryCache(); // per-Focus reflection cache
        // TryAdd keeps any earlier registration, and a later plain Add* added by a plugin wins
        // when the service is resolved.
        builder.Services.TryAddSingleton<IHeartbeatTriageRuntime, HeartbeatTriageRuntime>();
        // Same TryAdd rule as the runtime above: this is only a default, and a plugin can replace
        // it.
        builder.Services.TryAddSingleton<IHeartbeatTriageSettingsStore, EfCoreHeartbeatTriageSettingsStore>();
        // Triage chat client: compose ONCE at the host from the genericly-registered keyed
        // providers (anthropic/openai/google — each optional, absent key omitted). Without it
        // the IChatClient-based provider classifies every synced ref UNAVAILABLE (honest
        // degraded band). A plugin's explicit Add* after this line still wins.
        builder.Services.TryAddSingleton<ITriageChatClient, TriageChatClientDispatcher>();
        // Scoped settings UI built on the singleton settings store above.
        builder.Services.AddScoped<IUiHeartbeatTriageSettingsService, ServerHeartbeatTriageSettingsService>();

        // Inbox agent Point-of-View — the agent twin of ServerInboxService: the same
        // SCOPED landscape, but read from the agent's standpoint (US/U/DF per focusId) and resolving
        // the Id through the operator_agent principal registry. TryAdd = a definition-purchased entity's
        // own registration wins last (ENTITY_CUSTOM).
        builder.Services.TryAddScoped<IInboxAgentPov, InboxAgentPov>();
        // Uses whichever IInboxAgentPov registration ends up winning, this default or an entity's
        // own.
        builder.Services.AddScoped<IUiInboxAgentPovService, ServerInboxAgentPovService>();
        // Visual operator control plane service (docs/development/agent-visual-control-plane.md §7): live lane
        // status + the authorized turn trigger (PD001 ambient TenantId walk — never a route
        // attribute).
        builder.Services.AddScoped<IUiAgentControlService, ServerAgentControlService>();

        // Members page roster service (members directory plan §11) — SCOPED: the
        // roster reads are tenant-bound (PD001 ambient-identity walk, never a route
        // attribute). Plugin-agnostic, presence-free.
        builder.Services.AddScoped<IUiMembersService, ServerMembersService>();

        // Headless-lifecycle failure observability (headless-lifecycle-readiness plan):
        // the executing-agents delivery-outcome summary + the Lifecycle Failures
        // page backing. SCOPED: both paths are tenant-bound (PD001 ambient-identity
        // walk, never a route attribute).
        builder.Services.AddScoped<IUiLifecycleFailureService, ServerLifecycleFailureService>();
        // Typed lifecycle schemes (plans: docs/development/rc3-typed-lifecycle-schemes.md):
        // the Scheme detail page backing. SCOPED: the configuration read is
        // tenant-bound (PD001 ambient-identity walk, never a route attribute).
        builder.Services.AddScoped<IUiLifecycleSchemeService, ServerLifecycleSchemeService>();

        // Workflow Composer catalogs — pure-read source for BOTH the HTTP route and the
        // MCP resource. SCOPED so each HTTP request / MCP tool call gets its own Dapper
        // reader over the per-request tenant filter. Spec: Focus runbooks and
        // workflow composer (Workflow/UserStories).
        builder.Services.AddScoped<IUiWorkflowDefinitionService, ValraVan.Api.Services.ServerWorkflowDefinitionService>();
        // Read-only catalogs, all scoped so each reader uses the per-request tenant filter.
        builder.Services.AddScoped<IUiActionCatalogService, ValraVan.Api.Services.ServerActionCatalogService>();
        // Scoped, so versioning-policy reads use the per-request tenant filter.
        builder.Services.AddScoped<IUiVersioningPolicyService, ValraVan.Api.Services.ServerVersioningPolicyService>();
        // Scoped, so validation-rule reads use the per-request tenant filter.
        builder.Services.AddScoped<IUiValidationRulesService, ValraVan.Api.Services.ServerValidationRulesService>();

        // Document owner resolution for inbox-related documents.
        builder.Services.AddSingleton<IDocumentOwnerResolver, InboxDocumentOwnerResolver>();

        // Plugin page services
        // IUiPluginListService — list plugins with compatibility/security status
        builder.Services.AddScoped<IUiPluginListService, ServerPluginListService>();
        // IUiPluginSandboxService — verdict/audit read services for the plugin-sandbox-admission page
        builder.Services.AddScoped<IUiPluginSandboxService, ServerPluginSandboxService>();
        // IUiConsentService — plugin entitlement consent governance + audit.
        builder.Services.AddScoped<IUiConsentService, ServerConsentService>();
        // IUiLayoutService — user-owned layout preferences
        builder.Services.AddScoped<IUiLayoutService, ServerLayoutService>();
        // IUiFocusService — the focus-first organizing primitive (Focus page).
        builder.Services.AddScoped<IUiFocusService, ValraVan.Api.Services.ServerFocusService>();

        // IUiPluginDetailService — plugin detail: settings, credentials, status
        // Detail scope resolution shared by IUiPluginSettingsWriter and IUiPluginDetailReader
        // (2-a — single source of truth for the org/user/level resolution logic).
        builder.Services.AddScoped<PluginDetailScopeResolver>();
        // The reader, writer and tester all share the scoped PluginDetailScopeResolver. Within one
        // request they see the same org, user and level resolution.
        builder.Services.AddScoped<IUiPluginDetailReader, ServerPluginDetailReader>();
        // Writes through the same scope resolution as the reader, so a saved setting lands at the
        // level the reader shows.
        builder.Services.AddScoped<IUiPluginSettingsWriter, ServerPluginSettingsWriter>();
        // Scoped for each request, so credential tests run under the caller's scope.
        builder.Services.AddScoped<IUiPluginCredentialTester, ServerPluginCredentialTester>();
        // Webhook registration signal + store — the single source of truth a webhook-receiving
        // plugin resolves at request time (per P2 addressing model, webhook-integration-layer).
        // PostgreSQL (EF Core) + singleton change signal, consistent with this app's entity
        // persistence standard.
        builder.Services.AddSingleton<IWebhookRegistrationSignal, WebhookRegistrationSignal>();
        // The store is scoped for each request, while the change signal above is a singleton
        // shared across requests.
        builder.Services.AddScoped<IWebhookRegistrationStore, EfCoreWebhookRegistrationStore>();
        // What the webhook hub consumer pushes to the gateway on each connect and change.
        builder.Services.AddScoped<IWebhookCatalogService, EfCoreWebhookRegistrationStore>();
        // Scoped, and built on the per-request webhook store.
        builder.Services.AddScoped<IUiPluginWebhooks, ServerPluginWebhookService>();
        // The detail service is registered after the reader, writer and webhook services it
        // combines.
        builder.Services.AddScoped<IUiPluginDetailService, ServerPluginDetailService>();

        // SERVICE UI PAGE: Plugin page visibility resolver
        // Filters navigation menu items based on feature flags and plugin activation status
        builder.Services.AddScoped<PluginPageVisibilityResolver>();

        // Generic plugin-driven page (ko-fi-plugin-ui-architecture-v1) — the
        // same IPluginUiHost.GetPage descriptor the Kit renders, fetched server-side
        // with the route's knob values so the body page doesn't approximate RenderRequest.
        builder.Services.AddScoped<IUiPluginPageService, ServerPluginPageService>();

        // Connection health — per-connector configuration probe for the IClock
        // strip and the admin IClock connector-status page. Cache is singleton (one
        // observation per connector across all circuits); service is scoped.
        builder.Services.AddSingleton<IConnectionHealthCache, ConnectionHealthCache>();
        // Scoped service over the singleton cache, so all circuits read the same observation for
        // each connector.
        builder.Services.AddScoped<IUiConnectionHealthService, ServerConnectionHealthService>();
        // Server-join wizard staging — scoped; the record store singleton is registered
        // in the plugin DI extension (PluginServiceExtensions.AddValraVanPlugins).
        builder.Services.AddScoped<IUiServerJoinService, ServerJoinUiService>();

        // OTP (One-Time Passcode) services — shared by Telegram + Mail plugins + future SMS/voice.
        builder.Services.AddOtpServices();
        // Optional host-config override of the OTP service-system HMAC-key file path.
        builder.Services.Configure<OtpHasherOptions>(
            builder.Configuration.GetSection("Plugins:Otp"));

        // Telegram messaging — transport-level only (OTP / one-shot delivery). Behavioral
        // bridging (SAGA001): ValraVan.Plugin.Telegram handles RuntimeMessageRequested
        // with focus→chat lookup, so Telegram is a first-class runtime messaging transport.
        builder.Services.AddTelegramMessaging(builder.Configuration);

        // Focus ↔ Telegram chat mapping store — Redis-only, gateway-scoped to the
        // Telegram plugin, volatile (excluded from the PG free-tier accounting).
        // (SHARED_INFRASTRUCTURE.md §8, saga-design-plan-v3 §5.3.)
        builder.Services.AddSingleton<IBridgeFocusMappingStore, RedisBridgeFocusMappingStore>();
        // Plugin drafts live only in Redis, so they are volatile and are lost if Redis is flushed.
        builder.Services.AddSingleton<IPluginDraftStore, RedisPluginDraftStore>();

        // Plugin config validation pipeline — Admin-only; no DB writes in this pass.
        builder.Services.AddScoped<IUiPluginReviewService, ServerPluginReviewService>();

        // Plugin deployment lifecycle — publish / install / activate / disable
        // Redis-backed, volatile state; no PG storage
        builder.Services.Configure<PluginDeploymentOptions>(
            builder.Configuration.GetSection("Plugins:Deployment"));
        // A singleton with Redis-backed state. Deployment status is shared across requests and is
        // not persisted to Postgres.
        builder.Services.AddSingleton<IPluginDeploymentService, PluginDeploymentService>();
        // Durable approval store (Redis RedisApprovalStore) + signal.
        builder.Services.AddSingleton<IApprovalRequestStore, RedisApprovalStore>();
        // The store and signal are both singletons, so raising and waiting on an approval go
        // through shared instances.
        builder.Services.AddSingleton<IApprovalSignal, RedisApprovalSignal>();
        // If the "Approval:RaiseThrottle" section is missing, the throttle runs with its default
        // option values.
        builder.Services.Configure<ApprovalRaiseThrottleOptions>(
            builder.Configuration.GetSection("Approval:RaiseThrottle"));
        // Throttle state lives in Redis, so the limit holds across nodes and not just within one
        // process.
        builder.Services.AddSingleton<IApprovalRaiseThrottle, RedisApprovalRaiseThrottle>();
        // Singleton. Like the coordinator below, it must only depend on singletons such as the
        // approval store and signal above.
        builder.Services.AddSingleton<IApprovalDecisionService, ApprovalDecisionService>();
        // Registered after the store, signal, throttle and decision services it likely depends on,
        // though the order of registration does not affect how they resolve.
        builder.Services.AddSingleton<IApprovalCoordinator, ApprovalCoordinator>();
        // Declarative per-principal approval caps (descriptor.json
        // "approverCaps", file-backed; authority.txt remains the v2 §6.1 fallback).
        builder.Services.AddSingleton<IApproverDirectory, ApproverDirectory>();
        // Approval notifications go into the inbox. This is a singleton alongside the approver
        // directory.
        builder.Services.AddSingleton<IApprovalNotifier, InboxApprovalNotifier>();

        // Operator consent — IntentConsentMiddleware runs only on the configured 5-call
        // orchestration surface (the allowlist is Lab policy).
        builder.Services.Configure<Plugin.Host.Consent.ConsentEngineOptions>(
            builder.Configuration.GetSection("Plugins:Consent"));

        // Plugin UI component registry — extensible mapping from UiComponent types to renderer types
        builder.Services.AddSingleton<IPluginComponentRegistry>(sp =>
        {
            // Built in the factory, so the mapping is fixed once when the registry is first
            // resolved and shared process-wide.
            var registry = new PluginComponentRegistry();
            
            // Register all built-in renderers
            registry.Register(typeof(UiStatsBarComponent), typeof(StatsBarRenderer));
            // Each UiComponent type maps to exactly one renderer. A component type with no entry
            // here has no built-in renderer.
            registry.Register(typeof(UiGridComponent), typeof(GridRenderer));
            // Registers the built-in renderer for detail components.
            registry.Register(typeof(UiDetailComponent), typeof(DetailRenderer));
            // Registers the built-in renderer for dialog components.
            registry.Register(typeof(UiDialogComponent), typeof(DialogRenderer));
            // Registers the built-in renderer for panel components.
            registry.Register(typeof(UiPanelComponent), typeof(PanelRenderer));
            // Registers the built-in renderer for OAuth connect components.
            registry.Register(typeof(UiOAuthConnectComponent), typeof(OAuthConnectRenderer));
            // Registers the built-in renderer for deep-link connect components.
            registry.Register(typeof(UiDeepLinkConnectComponent), typeof(DeepLinkConnectRenderer));
            // Registers the built-in renderer for structured editor components.
            registry.Register(typeof(UiStructuredEditorComponent), typeof(StructuredEditorRenderer));

            // Whether registering the same component type twice replaces or rejects the first
            // entry is up to PluginComponentRegistry.Register.
            return registry;
        });
        // Scoped page-data service that uses the singleton component registry above.
        builder.Services.AddScoped<IPluginPageDataService, PluginPageDataService>();

        // Generic sandboxed UI plugin bundles: the UI assembly catalog.
        builder.Services.AddSingleton<PluginUiAssemblyCatalog>();
        // Consent-token signer, registered host-generically.
        builder.Services.AddSingleton<IUiConsentTokenService, ServerConsentTokenService>();
        // Forward IConsentTokenService to the SAME singleton instance.
        builder.Services.AddSingleton<IConsentTokenService>(
            sp => (IConsentTokenService)sp.GetRequiredService<IUiConsentTokenService>());
        // Scoped for each request, so federation negotiation runs under the caller's tenant.
        builder.Services.AddScoped<IUiFederationNegotiationService, ServerFederationNegotiationService>();
        // Scoped for each request, so plugin OAuth flows run under the caller's identity.
        builder.Services.AddScoped<IUiPluginOAuthService, ServerPluginOAuthService>();
    }
}
