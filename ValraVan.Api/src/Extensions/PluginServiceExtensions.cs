using System.Text.Json;
using ValraVan.Application.Plugins.Extensions;
using ValraVan.Application.Plugins.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.GitHub;
using ValraVan.Plugin.GitHub.Handlers;
using ValraVan.Plugin.HumanInLoop;
using ValraVan.Plugin.Mail;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.SqlExplorer;
using ValraVan.Plugin.Host;
using ValraVan.Plugin.Host.Postgres;
using ValraVan.Plugin.Host.Sqlite;
using ValraVan.Plugin.GoogleDrive;
using ValraVan.Plugin.GoogleDrive.Handlers;
using ValraVan.Plugin.Telegram.Commands;
using ValraVan.RegionPacks;
using ValraVan.Redaction.Hosting;
using Serilog;

namespace ValraVan.Api.Extensions;

public static class PluginServiceExtensions
{
    public static void AddPluginServices(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<Plugin.Host.Pipeline.ResultSpillOptions>(
            builder.Configuration.GetSection("ResultSpill"));
        builder.Services.AddSingleton<IEdgeConnectionActivity, ValraVan.Infrastructure.Plugins.RedisEdgeConnectionActivity>();
        // Ahead of AddPluginHost, so the host's IPluginRegistry is the inner registry it resolves
        // (see its comment); PluginStartup runs it at start.
        builder.Services.ConfigurePluginRegistry();
        builder.Services.AddPluginHost();
        // The match is case-insensitive: any casing of "Sqlite" selects the SQLite store. Any
        // other value, including a missing key, selects the default relational store.
        if (string.Equals(builder.Configuration["Storage:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            builder.Services.AddSqlitePluginRelationalStore();
        }
        else
        {
            builder.Services.AddPluginRelationalStore();
        }
        builder.Services.AddPluginRedaction();
        builder.Services.AddSingleton<ValraVan.Taxonomy.Abstractions.ITaxonomyRegistry, ValraVan.Taxonomy.TaxonomyRegistry>();
        builder.Services.AddSingleton<Plugin.Host.Manifest.PluginAuditLog>();
        // The audit logger is optional (GetService), so the durable log is built even when no
        // IAuditLogger is registered. The in-memory PluginAuditLog is still required.
        builder.Services.AddSingleton<Plugin.Abstractions.Manifest.IPluginAuditLog>(sp => new Api.Services.DurablePluginAuditLog(
            sp.GetRequiredService<Plugin.Host.Manifest.PluginAuditLog>(),
            sp.GetService<Application.Audit.IAuditLogger>(),
            sp.GetRequiredService<ILogger<Api.Services.DurablePluginAuditLog>>()));

        // Plugin OAuth: options from Plugins:OAuth, completed by the provider presets.
        builder.Services.Configure<ValraVan.Plugin.Host.OAuth.PluginOAuthOptions>(
            builder.Configuration.GetSection("Plugins:OAuth"));
        // PostConfigure runs after every Configure call, so the presets see the values already
        // bound from Plugins:OAuth.
        builder.Services.PostConfigure<ValraVan.Plugin.Host.OAuth.PluginOAuthOptions>(
            ValraVan.Plugin.Host.OAuth.OAuthProviderPresets.Apply);
        // Mail provider setup: RedirectUri derived from Plugins:OAuth:BaseUrl.
        builder.Services.Configure<ValraVan.Plugin.Mail.Handlers.MailProviderSetupOptions>(o =>
            o.RedirectUri = ValraVan.Plugin.Host.OAuth.OAuthProviderPresets.RedirectUriFor(
                builder.Configuration["Plugins:OAuth:BaseUrl"] ?? string.Empty));
        // Tenant provider catalog, secret-backed per tenant.
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.OAuth.ITenantOAuthProviderStore,
            ValraVan.Plugin.Host.OAuth.SecretTenantOAuthProviderStore>();
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.OAuth.IPluginOAuthFlowService,
            ValraVan.Plugin.Host.OAuth.PluginOAuthFlowService>();
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.OAuth.IPluginTokenRefreshService,
            ValraVan.Plugin.Host.OAuth.PluginTokenRefreshService>();

        // The shared plugin system + the outcome sink.
        builder.Services.AddPluginSystem();
        builder.Services.AddPluginOutcomeSink();
        builder.Services.AddSingleton<Application.Abstractions.Plugins.IPluginHealthRegistryAdapter,
            Api.Services.PluginHealthRegistryAdapter>();
        builder.Services.AddSingleton<Application.Abstractions.Plugins.IPluginCredentialsCheck,
            Api.Services.PluginCredentialsCheck>();

        // Shared health cache + the health service built on it.
        builder.Services.AddSingleton<Application.Abstractions.Plugins.IPluginHealthCacheAdapter,
            Infrastructure.Stores.PluginHealthCacheAdapter>();
        builder.Services.AddSingleton<Application.Abstractions.Plugins.IPluginHealthService,
            Application.Plugins.PluginHealthService>();

        // Keep the registry's cached definitions in step with every upsert/delete.
        builder.Services.Decorate<IPluginRegistry, Application.Plugins.CachingPluginRegistryDecorator>();

        builder.Services.AddSingleton<IPluginAdminService, Api.Services.PluginAdminService>();
        // Third-party plugins: Plugins:PluginsDirectory names the folder scanned at start for plugins
        // with a plugin.json (Plugins:EnableHotReload keeps watching it). Scanned before PluginStartup
        // runs, so the persisted on/off state covers them too.
        var loading = builder.Configuration.GetSection("Plugins").Get<PluginLoadingOptions>() ?? new();
        builder.Services.AddPluginDiscovery(loading.PluginsDirectory ?? string.Empty, loading.EnableHotReload);
        builder.Services.AddHostedService<Api.Services.PluginStartup>();

        // GitHub replay source (scoped: per-request tenant scope).
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.IPluginReplaySource,
            ValraVan.Plugin.GitHub.Replay.GitHubReplaySource>();
        // GitHub inbox field set.
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.Inbox.IInboxFieldSource,
            ValraVan.Plugin.GitHub.Inbox.GitHubInboxFields>();

        Log.Information("GitHub replay source registered");

        // SQL Explorer.
        builder.Services.Configure<SqlExplorerOptions>(
            builder.Configuration.GetSection("Plugins:SqlExplorer"));
        // The shared knowledge store (SQL Explorer's bag), kept in the program's vector store.
        builder.Services.AddSingleton<ValraVan.Plugin.SDK.IPluginKnowledgeStore, Services.VectorPluginKnowledgeStore>();
        // One host-level ConnectionManager, shared into the plugin's own container.
        builder.Services.AddSingleton<ConnectionManager>();
        // Several IPlugin singletons are registered. Resolving IEnumerable<IPlugin> returns them
        // in registration order, while a single IPlugin resolves to the last one registered.
        builder.Services.AddSingleton<IPlugin>(sp =>
        {
            // The plugin is built into its own container.
            var sandbox = sp.GetRequiredService<Plugin.Host.Sandbox.PluginServiceContainerFactory>();
            // The container is built lazily, the first time the IPlugin enumerable is resolved,
            // not at startup. A failure inside the configure lambda surfaces then.
            var pluginSp = sandbox.Build("sql-explorer", "Plugins:SqlExplorer:", (services, hostSp) =>
            {
                services.AddOptions<SqlExplorerOptions>()
                    .BindConfiguration("Plugins:SqlExplorer");
                // Registered as an instance, so queries from the plugin and the host use one pool.
                // Constructing a second ConnectionManager inside the plugin container would split
                // them.
                services.AddSingleton(hostSp.GetRequiredService<ConnectionManager>()); // host-level connection pool
                // The host's knowledge store is re-registered inside the plugin container when present.
                var knowledge = hostSp.GetService<ValraVan.Plugin.SDK.IPluginKnowledgeStore>();
                // The knowledge store is optional. When the host has none, the plugin container
                // has no registration either, and SqlExplorerPlugin must cope with it being
                // absent.
                if (knowledge is not null)
                {
                    services.AddSingleton(knowledge);
                }
                services.AddSingleton<SqlExplorerPlugin>();
            });
            // Only the plugin instance leaves the sandbox. The rest of its container stays
            // reachable only through that instance.
            return pluginSp.GetRequiredService<SqlExplorerPlugin>();
        });
        Log.Information("SQL Explorer plugin registered (per-plugin sandbox active)");

        // GitHub plugin — always registered.
        builder.Services.Configure<GitHubPluginOptions>(
            builder.Configuration.GetSection("Plugins:GitHub"));
        // Built in its own container.
        builder.Services.AddSingleton<IPlugin>(sp =>
        {
            var sandbox = sp.GetRequiredService<Plugin.Host.Sandbox.PluginServiceContainerFactory>();
            // The lambda ignores the host provider, so nothing from the host container is
            // re-registered here. The plugin resolves only what its own container gets plus
            // whatever the factory supplies.
            var pluginSp = sandbox.Build("github", "Plugins:GitHub:", (services, _) =>
            {
                services.AddOptions<GitHubPluginOptions>()
                    .BindConfiguration("Plugins:GitHub");
                services.AddSingleton<GitHubPlugin>();
            });
            return pluginSp.GetRequiredService<GitHubPlugin>();
        });

        // GitHub handlers — transient.
        builder.Services.AddTransient<GitHubClientFactory>();
        // IGitHubClientFactory interface for workflow step injection.
        builder.Services.AddTransient<IGitHubClientFactory>(
            sp => sp.GetRequiredService<GitHubClientFactory>());

        // GitHub inbox source.
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Inbox.IInboxAggregateRemoteFetcher,
            ValraVan.Plugin.GitHub.Inbox.GitHubAggregateFetcher>();
        // Scoped, like the other inbox services, so each request gets its own tenant scope.
        builder.Services.AddScoped<ValraVan.Plugin.GitHub.Clients.IGitHubIssueClient,
            ValraVan.Plugin.GitHub.Clients.GitHubIssueClient>();
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Inbox.IInboxClassifier,
            ValraVan.Plugin.GitHub.Inbox.GitHubInboxClassifier>();
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Inbox.IInboxActionProvider,
            ValraVan.Plugin.GitHub.Inbox.GitHubInboxActionProvider>();

        // GitHub webhook.
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Webhooks.IPluginWebhookHandler,
            ValraVan.Plugin.GitHub.Webhooks.GitHubWebhookHandler>();
        Log.Information("GitHub plugin registered");

        // Google Drive plugin — conditional on feature flag.
        var gdriveEnabled = builder.Configuration.GetValue<bool>("Plugins:GoogleDrive:Enabled");
        // The mediator registers the plugin's command handlers whether or not it is on, so the client
        // factory they take is registered always (scope validation builds every handler).
        builder.Services.AddTransient<GDriveClientFactory>();
        // GetValue<bool> yields false when the key is missing, so Google Drive is opt-in.
        if (gdriveEnabled)
        {
            builder.Services.Configure<GoogleDrivePluginOptions>(
                builder.Configuration.GetSection("Plugins:GoogleDrive"));
            // Same sandboxed construction as GitHub.
            builder.Services.AddSingleton<IPlugin>(sp =>
            {
                var sandbox = sp.GetRequiredService<Plugin.Host.Sandbox.PluginServiceContainerFactory>();
                var pluginSp = sandbox.Build("gdrive", "Plugins:GoogleDrive:", (services, _) =>
                {
                    services.AddOptions<GoogleDrivePluginOptions>()
                        .BindConfiguration("Plugins:GoogleDrive");
                    services.AddSingleton<GoogleDrivePlugin>();
                });
                return pluginSp.GetRequiredService<GoogleDrivePlugin>();
            });

            Log.Information("Google Drive plugin registered");
        }

        // Linear — always on.
        builder.Services.Configure<ValraVan.Plugin.Linear.LinearPluginOptions>(
            builder.Configuration.GetSection("Plugins:Linear"));
        // Linear is constructed directly with no dependencies. The bound LinearPluginOptions are
        // not passed in.
        builder.Services.AddSingleton<IPlugin>(_ => new ValraVan.Plugin.Linear.LinearPlugin());
        // Webhooks.
        builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Webhooks.IPluginWebhookHandler,
            ValraVan.Plugin.Linear.Webhooks.LinearWebhookHandler>();
        Log.Information("Linear plugin registered");

        // Mail plugin — conditional on feature flag.
        var mailEnabled = builder.Configuration.GetValue<bool>("Plugins:Mail:Enabled");
        // When the flag is off, none of the mail services are registered: the plugin, inbox
        // fetcher, poller, OAuth projector and approval notifier.
        // As for Google Drive, the handlers' client factory is registered whether or not mail is on.
        builder.Services.AddTransient<Plugin.Mail.Handlers.MailClientFactory>();
        if (mailEnabled)
        {
            builder.Services.Configure<MailPluginOptions>(
                builder.Configuration.GetSection("Plugins:Mail"));
            builder.Services.AddSingleton<IPlugin>(sp =>
            {
                var http = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>();
                var options = sp.GetRequiredService<IOptions<MailPluginOptions>>();
                var logger = sp.GetRequiredService<ILogger<MailPlugin>>();
                return new MailPlugin(http, options, logger, sp.GetService<IUserCredentialResolver>());
            });
            builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.OAuth.IPluginOAuthCredentialProjector,
                Plugin.Mail.OAuth.MailOAuthCredentialProjector>();
            // Mail inbox source.
            builder.Services.AddScoped<ValraVan.Plugin.Abstractions.Inbox.IInboxAggregateRemoteFetcher,
                ValraVan.Plugin.Mail.Inbox.MailConversationFetcher>();
            builder.Services.Configure<Plugin.Mail.Arrival.MailArrivalOptions>(
                builder.Configuration.GetSection("Plugins:Mail:Arrival"));
            // Mail poll targets: seeded with the configured workspace and principal
            // (joined account, else Standalone:Principal:UserId) when both are known.
            builder.Services.AddSingleton<Plugin.Mail.Arrival.MailPollTargets>();
            // Registered as an IHostedService factory instead of AddHostedService, so the target
            // seeding can run first.
            builder.Services.AddSingleton<IHostedService>(sp =>
            {
                var targets = sp.GetRequiredService<Plugin.Mail.Arrival.MailPollTargets>();
                var joined = sp.GetService<Application.Abstractions.MultiTenant.IJoinedAccount>();
                // An empty or missing joined AccountId falls back to the configured standalone
                // user. Either way the value may still be null, which the check below filters out.
                var userId = joined?.AccountId is { Length: > 0 }
                    ? joined.AccountId
                    : builder.Configuration["Standalone:Principal:UserId"];
                var ws = sp.GetService<Application.Abstractions.MultiTenant.IWorkspaceTenant>();
                // The poll target is seeded only when both the workspace tenant and the user are
                // non-blank. Otherwise the poller starts with no seeded target.
                if (!string.IsNullOrWhiteSpace(ws?.TenantId) && !string.IsNullOrWhiteSpace(userId))
                    targets.Add(ws!.TenantId!, userId!, builder.Configuration["Standalone:Principal:Email"] ?? "");
                // This runs inside the hosted-service factory, so seeding happens when the hosted
                // services are resolved. The poller is created after the seeding.
                return ActivatorUtilities.CreateInstance<Plugin.Mail.Arrival.MailArrivalPoller>(sp);
            });
            // Approval notifications by mail.
            builder.Services.AddSingleton<Application.Abstractions.Approval.IApprovalNotifier,
                Plugin.Mail.MailApprovalNotifier>();
            Log.Information("Mail plugin registered");
        }

        // Telegram plugin — always registered.
        builder.Services.AddSingleton<IPlugin>(_ => new ValraVan.Plugin.Telegram.TelegramPlugin());
        Log.Information("Telegram plugin registered");

        // Human-in-loop plugin — always registered.
        builder.Services.Configure<HumanInLoopOptions>(
            builder.Configuration.GetSection("Plugins:HumanInLoop"));
        builder.Services.AddSingleton<IPlugin>(sp =>
        {
            // Built in its own container; the host's approval services are re-registered inside it.
            var sandbox = sp.GetRequiredService<Plugin.Host.Sandbox.PluginServiceContainerFactory>();
            var pluginSp = sandbox.Build("human-in-loop", "Plugins:HumanInLoop:", (services, hostSp) =>
            {
                services.AddOptions<HumanInLoopOptions>()
                    .BindConfiguration("Plugins:HumanInLoop");
                // The same host instances are shared across the container boundary.
                services.AddSingleton(hostSp.GetRequiredService<ValraVan.Application.Abstractions.Approval.IApprovalRequestStore>());
                services.AddSingleton(hostSp.GetRequiredService<ValraVan.Application.Abstractions.Approval.IApprovalSignal>());
                services.AddSingleton(hostSp.GetRequiredService<ValraVan.Application.Abstractions.Approval.IApprovalCoordinator>());
                services.AddSingleton(hostSp.GetRequiredService<ValraVan.Application.Abstractions.Services.IConsentTokenService>());
                services.AddSingleton<HumanInLoopPlugin>();
            });
            return pluginSp.GetRequiredService<HumanInLoopPlugin>();
        });
        Log.Information("Human-in-loop plugin registered");

        // RegionPack registry.
        builder.Services.AddRegionPacks();
        Log.Information("RegionPack registry registered (RS first-class; US/EU stubbed)");

        // Typed command resolvers: always-on plugins register unconditionally;
        // gated plugins follow their own enabled key.
        builder.Services.AddSingleton<IPluginCommandResolver, ChannelCommandResolver>();

        // GitHub aggregate key enricher.
        builder.Services.AddSingleton<ValraVan.Plugin.Abstractions.Inbox.IAggregateKeyEnricher,
            ValraVan.Plugin.GitHub.Inbox.GitHubAggregateKeyEnricher>();

        // Every resolver is added under the same interface, so consumers get all of them through
        // IEnumerable<IPluginCommandResolver>. Registration order is the enumeration order.
        builder.Services.AddSingleton<IPluginCommandResolver, ValraVan.Plugin.GitHub.Commands.GitHubCommandResolver>();
        // The flag is read again here rather than reusing gdriveEnabled. This check and the one at
        // the plugin registration must read the same key, or a resolver could exist without its
        // plugin.
        if (builder.Configuration.GetValue<bool>("Plugins:GoogleDrive:Enabled"))
            builder.Services.AddSingleton<IPluginCommandResolver, ValraVan.Plugin.GoogleDrive.Commands.GDriveCommandResolver>();
        // Same key as mailEnabled above; the resolver follows the plugin's gate.
        if (builder.Configuration.GetValue<bool>("Plugins:Mail:Enabled"))
            builder.Services.AddSingleton<IPluginCommandResolver, ValraVan.Plugin.Mail.Commands.MailCommandResolver>();
        builder.Services.AddSingleton<IPluginCommandResolver, ValraVan.Plugin.SqlExplorer.Commands.SqlCommandResolver>();

        Log.Information("Typed command resolvers registered (always-on + opt-in)");
    }
}
