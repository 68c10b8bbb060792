using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Application.Heartbeat;
using ValraVan.Plugin.TEI.Extensions;
using ValraVan.Application.Heartbeat.Enrichers;
using ValraVan.Application.Inbox;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Application.Versioning;
using ValraVan.Domain.Repositories;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Infrastructure.Consent;
using ValraVan.Infrastructure.Heartbeat;
using ValraVan.Infrastructure.Inbox;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;

namespace ValraVan.Workers;

/// <summary>
/// Optional opt-in hosting extensions for the background workers. Deployments
/// that want the embedding + webhook worker pipeline add these registrations;
/// the API composition root deliberately does not, so HTTP hosts stay
/// QUEUE-HTTP-less.
/// </summary>
public static class WorkerHostExtensions {
    /// <summary>
    /// Registers the heartbeat, embedding, webhook, inbox, agent and experience-graph
    /// hosted services together with the options, stores and services they depend on.
    /// </summary>
    public static IServiceCollection AddValraVanWorkers(this IServiceCollection services,
        IConfiguration configuration) {
        services.AddMemoryCache();
        // The reranker is wired only when a rerank endpoint is set; whitespace-only values count
        // as unset.
        if (!string.IsNullOrWhiteSpace(configuration["Plugins:TEI:RerankEndpoint"])) {
            services.AddTEIReranker(
                configuration,
                teiSectionPath: "Plugins:TEI"
            );
        }

        // Heartbeat-triage model resolution. A model is wired only when an endpoint is
        // configured or the Agent driver's named provider is registered; otherwise the
        // orchestrator stays on its deterministic rule-based classifier. The chat client is
        // registered unconditionally (it just fails fast without an endpoint, and forces the
        // rule-based path) so the orchestrator can resolve it without nullable gymnastics.
        services.Configure<HeartbeatTriageOptions>(o => {
            configuration.GetSection("Workers:Heartbeat:Triage").Bind(o);
            // Fallback runs after Bind, so an explicit Workers:Heartbeat:Triage:Endpoint always
            // wins; only a null or empty value picks up Plugins:VLM:Endpoint, and if both are
            // missing Endpoint stays empty.
            if (string.IsNullOrEmpty(o.Endpoint)) o.Endpoint = configuration["Plugins:VLM:Endpoint"];
        });
        // Named client for triage chat calls; a model call that runs past 30 seconds is cancelled
        // by the client timeout rather than holding up the orchestrator.
        services.AddHttpClient("heartbeat-triage-chat", c =>
            c.Timeout = TimeSpan.FromSeconds(30));
        // TryAdd leaves a chat client that was already registered in place, so the dispatcher is
        // used only when nothing else supplies ITriageChatClient.
        services.TryAddSingleton<ITriageChatClient, TriageChatClientDispatcher>();

        // Second AddMemoryCache call; repeated calls register the cache services only once, so
        // this has no extra effect.
        services.AddMemoryCache();
        // TryAdd keeps any implementation registered before this method runs, so a host can swap
        // the triage runtime or the settings store by registering its own first.
        services.TryAddSingleton<IHeartbeatTriageRuntime, HeartbeatTriageRuntime>();
        services.TryAddSingleton<IHeartbeatTriageSettingsStore, EfCoreHeartbeatTriageSettingsStore>();

        // Availability is computed once, on first resolution of the singleton, from the options
        // and the IAgentProvider registrations present at that moment; later option reloads do not
        // change it.
        services.AddSingleton(sp => {
            var opts = sp.GetRequiredService<IOptions<HeartbeatTriageOptions>>().Value;
            var agents = sp.GetServices<IAgentProvider>();
            // The provider match is case-insensitive, so "Claude" and "claude" are treated as the
            // same ProviderId.
            var availability = TriageClassifierAvailability.From(opts, NamedAgentProviderRegistered(agents, opts));
            // The missing-model notice is logged once per process, because the factory body runs
            // only on the first resolution.
            if (!availability.Configured) {
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Heartbeat")
                    .LogInformation(
                        "Heartbeat triage has no model configured; deterministic rules will classify events. " +
                        "Set Workers:Heartbeat:Triage:Endpoint (or Plugins:VLM:Endpoint, or Driver=agent with a registered provider) for model triage.");
            }
            return availability;
        });

        // Heartbeat event enrichers: Tesseract OCR, the attachment OCR continuum
        // (Workers:Heartbeat:OcrContinuum), VLM image description and Whisper audio.
        services.Configure<Application.Heartbeat.Enrichers.TesseractOcrEnricherOptions>(
            configuration.GetSection("Workers:Heartbeat:Ocr"));
        // Enrichers are added with AddSingleton rather than TryAdd, so each one is registered
        // alongside the others and consumers resolving IEnumerable<IEventEnricher> see them all,
        // in this order: OCR, VLM image, Whisper audio, then the memory window writer.
        services.AddSingleton<IEventEnricher, TesseractOcrEnricher>();
        services.Configure<Application.Heartbeat.Enrichers.AttachmentOcrTextExtractorOptions>(
            configuration.GetSection("Workers:Heartbeat:OcrContinuum"));
        services.AddHttpClient("attachment-ocr-download");
        services.AddSingleton<IAttachmentOcrTextExtractor, AttachmentOcrTextExtractor>();
        services.Configure<Application.Heartbeat.Enrichers.VlmImageEnricherOptions>(
            configuration.GetSection("Workers:Heartbeat:VlmImage"));
        services.AddSingleton<IEventEnricher, VlmImageEnricher>();
        services.Configure<Application.Heartbeat.Enrichers.WhisperAudioEnricherOptions>(
            configuration.GetSection("Workers:Heartbeat:WhisperAudio"));
        services.AddSingleton<IEventEnricher, WhisperAudioEnricher>();
        // The memory window writer: the triage handler hands each triaged event to it.
        services.AddSingleton<IEventEnricher, ValraVan.Infrastructure.Heartbeat.RedisEventMemoryWriter>();
        services.TryAddScoped<IHeartbeatPulsePublisher, HeartbeatPulsePublisher>();
        services.AddHostedService<HeartbeatPulseService>();
        services.AddHostedService<HeartbeatChatOrchestrator>();
        services.AddHostedService<HeartbeatSynthesisWriteBackService>();

        services.Configure<EmbeddingWorkerOptions>(configuration.GetSection("Workers:Embedding"));
        services.AddHostedService<EmbeddingSubscriptionService>();
        services.AddSingleton<IWebhookEventTranslator, WebhookEventTranslator>();
        // The workspace supplies per-tenant DI: WebhookEventRouter resolves its
        // per-tenant store/producer factories from the resolved IWorkspaceTenant's
        // state scope. Call before any worker that injects the router.
        services.AddWorkspaceTenant();

        // Registered after AddWorkspaceTenant, which the router's per-tenant factories depend on.
        services.AddSingleton<WebhookEventRouter>();
        // The router's inbox write: each event goes to its plugin's IPluginWebhookHandler.
        services.AddScoped<ValraVan.Application.Heartbeat.Events.IInboxItemService, ValraVan.Application.Heartbeat.Events.PluginWebhookInboxItemService>();
        services.AddHostedService<WebhookSubscriptionService>();

        // WebhookHubSignalRConsumer resolves the
        // shared IHttpClientFactory at every POST and threads
        // `?workspaceId=<tenant>` on each message. The registration carries
        // no connection string or workspace literal — those come per-tenant
        // from the resolved scope, so one consumer instance serves every
        // workspace via a delegating handler.
        // "General", the client the consumer pushes registrations with, is based at the gateway (Webhooks:PublicBaseUrl).
        services.AddHttpClient("General", c => { if (configuration[WebhookHubSignalRConsumer.RegistrationsUrlKey] is { Length: > 0 } url) c.BaseAddress = new Uri(url.TrimEnd('/') + "/"); });
        services.AddHostedService<WebhookHubSignalRConsumer>();

        // The experience embedding subscriber (Graph/T07): embeds each
        // extracted experience from the shared GraphExperience NOTIFY channel —
        // independent of the per-scope inbox worker loops.
        services.AddHostedService<ExperienceEmbeddingSubscriber>();
        services.Configure<ValraVan.Infrastructure.Inbox.InboxAuditCleanupOptions>(
            configuration.GetSection("Workers:InboxAuditCleanup"));
        services.AddHostedService<ValraVan.Infrastructure.Inbox.InboxAuditCleanupService>();

        // --- Update-inbox process backend (update-inbox/P05b) -------------------------
        // The config-driven Decide() step: rule engine + stores + significance classifier
        // + the queue-backed producer/store/trigger.
        services.Configure<ValraVan.Application.Inbox.InboxRulesOptions>(configuration.GetSection("Inbox"));
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.IInboxRuleStore, ValraVan.Infrastructure.Inbox.EfCoreInboxRuleStore>();
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.IInboxEventTypeOverrideStore, ValraVan.Infrastructure.Inbox.EfCoreInboxEventTypeOverrideStore>();
        services.AddSingleton<ValraVan.Application.Inbox.IInboxRuleEngine, ValraVan.Application.Inbox.ConfigInboxRuleEngine>();
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.IInboxEventSignificanceClassifier, ValraVan.Application.Inbox.ConfigurableInboxEventSignificanceClassifier>();
        // Producer and aggregate store are scoped, so singletons and hosted services must create a
        // scope to use them rather than inject them directly.
        services.AddScoped<ValraVan.Application.Abstractions.Inbox.IInboxProducer, ValraVan.Infrastructure.Inbox.PostgresInboxProducer>();
        services.AddScoped<ValraVan.Application.Abstractions.Inbox.IInboxAggregateStore, ValraVan.Infrastructure.Inbox.PostgresInboxAggregateStore>();

        // --- De-plugin: registrations moved from the Update Inbox Plugin ----------------
        // Process-core composition (Workers host).
        services.AddSingleton<ValraVan.Plugin.Abstractions.Consent.IConsentRuleEventSink, ValraVan.Infrastructure.Consent.PostgresConsentRuleEventSink>();
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.IVersionRuleStore, ValraVan.Infrastructure.Inbox.PostgresVersionRuleStore>();
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.IVersionRuleResolver, ValraVan.Application.Inbox.VersionRuleResolver>();
        // The ledger repository is scoped, and so is the bump trigger that sits on top of it.
        services.AddScoped<ValraVan.Domain.Repositories.IVersionLedgerRepository, ValraVan.Infrastructure.Repositories.EfCoreVersionLedgerRepository>();
        services.AddScoped<ValraVan.Application.Abstractions.Inbox.IVersionBumpTrigger, ValraVan.Application.Inbox.VersionBumpTrigger>();
        // Four bump signal providers are stacked; consumers resolving
        // IEnumerable<IBumpSignalProvider> receive them in registration order.
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IBumpSignalProvider, ValraVan.Application.Versioning.InboxEventBumpSignalProvider>();
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IBumpSignalProvider, ValraVan.Application.Versioning.ConventionalCommitsBumpSignalProvider>();
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IBumpSignalProvider, ValraVan.Application.Versioning.LabelDrivenBumpSignalProvider>();
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IBumpSignalProvider, ValraVan.Application.Versioning.ManualBumpSignalProvider>();
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IVersioningPolicyStore, ValraVan.Infrastructure.Repositories.PostgresVersioningPolicyStore>();
        services.AddSingleton<ValraVan.Application.Abstractions.Versioning.IVersioningPolicyConfigLoader, ValraVan.Application.Versioning.VersioningPolicyConfigLoader>();

        // --- Update-inbox process workers (update-inbox/P05b) -------------------------
        services.Configure<ValraVan.Application.Pipeline.Workers.InboxDeferredResurfaceOptions>(
            configuration.GetSection("Workers:InboxDeferredResurface"));
        services.AddHostedService<ValraVan.Application.Pipeline.Workers.InboxDeferredResurfaceService>();
        // AddOptions with Configure<IWorkspaceTenant> is used instead of Configure(section)
        // because TenantId comes from DI, not from configuration.
        services.AddOptions<AgentRunnerOptions>()
            .Configure<IWorkspaceTenant>((o, workspace) => {
                // Bind runs before the assignment, so a TenantId given under Workers:AgentRunner
                // is always overwritten by the resolved workspace tenant. This Configure overload
                // resolves IWorkspaceTenant when the options are first built, so
                // AddWorkspaceTenant must be registered in this container.
                configuration.GetSection("Workers:AgentRunner").Bind(o);
                o.TenantId = workspace.TenantId;
            });
        services.AddHostedService<AgentRunnerWorker>();
        services.AddHostedService<AgentHealthMonitorWorker>();
        services.AddHostedService<AgentUsagePollingWorker>();
        services.Configure<ExperienceGraphWorkerOptions>(
            configuration.GetSection("Workers:ExperienceGraph"));
        services.AddHostedService<ExperienceGraphWorker>();

        // Experience confidence worker (knowledge-vault-graph-refactor, phase 5).
        // Flat-%-per-tick recompute of each experience's confidence off a half-life
        // decayed resolution signal.
        services.Configure<ValraVan.Application.Pipeline.Workers.ExperienceConfidenceWorkerOptions>(
            configuration.GetSection("Graph:ConfidenceWorker"));
        services.AddHostedService<ValraVan.Application.Pipeline.Workers.ExperienceConfidenceWorker>();

        // Returned so calls can be chained.
        return services;
    }

    /// <summary>
    /// Host-builder overload of <see cref="AddValraVanWorkers(IServiceCollection, IConfiguration)"/>
    /// that wires the ValraVan worker registrations through
    /// <see cref="IHostBuilder.ConfigureServices(Action{HostBuilderContext,IServiceCollection})" />
    /// so the Workers host can call <c>hostBuilder.AddValraVanWorkers()</c>
    /// directly from <c>Program.cs</c>.
    /// </summary>
    public static IHostBuilder AddValraVanWorkers(this IHostBuilder hostBuilder) {
        // Configuration comes from the host context, so every value read above reflects the host's
        // final configuration sources.
        return hostBuilder.ConfigureServices((context, services) => {
            // Delegate to the existing IServiceCollection overload so the
            // registration logic (HostedServices, DI singletons, options
            // bindings) lives in one place.
            AddValraVanWorkers(services, context.Configuration);
        });
    }

    /// <summary>True when the configured named provider (for example "claude") is among
    /// the registered <see cref="IAgentProvider"/> instances. Used only to surface which
    /// triage driver will take over; the orchestrator resolves the actual provider.</summary>
    private static bool NamedAgentProviderRegistered(IEnumerable<IAgentProvider> providers, HeartbeatTriageOptions triage)
        => providers.Any(p => string.Equals(p.ProviderId, triage.AgentProviderId, StringComparison.OrdinalIgnoreCase));
}
