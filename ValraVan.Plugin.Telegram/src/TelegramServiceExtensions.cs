/*
 * Registers the Telegram channel with the dependency-injection container: options bound from
 * configuration, binding and bind-code stores, runtime config, a typed Bot API client, focus and
 * run-status stores, the webhook handler, and the hosted relays, notifier and poller. Several
 * singletons are registered once by concrete type and then exposed under interfaces through
 * factories, so each interface resolves to that same instance. The webhook registrar is added only
 * when a boot-time token is configured, while the update poller is always added.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

public static class TelegramServiceExtensions
{
    public static IServiceCollection AddTelegramMessaging(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds TelegramOptions from the Plugins:Telegram section; the registrar check further
        // down reads Plugins:Telegram:BotToken from that same section directly.
        services.Configure<TelegramOptions>(configuration.GetSection("Plugins:Telegram"));
        services.AddSingleton<ITelegramBindingStore, KeycloakTelegramBindingStore>();
        services.AddSingleton<Abstractions.Storage.IPluginUserStorageMover,
                              Internal.TelegramBindingIdentityMover>();
        services.AddSingleton<IBindCodeStore, RedisBindCodeStore>();
        // Vault-backed runtime config — per-tenant Credentials wins, env-var boot value is the
        // fallback.
        services.AddSingleton<ITelegramRuntimeConfig, VaultBackedTelegramRuntimeConfig>();
        // Each request through this typed client times out after 40 seconds, and dropping the
        // default HttpClient loggers keeps request URIs, which embed the bot token, out of logs.
        services.AddHttpClient<ITelegramClient, HttpTelegramClient>(http => { http.Timeout = TimeSpan.FromSeconds(40); })
            .RemoveAllLoggers();
        services.AddSingleton<TelegramFocusCommand>();
        services.AddSingleton<ITelegramFocusPicker, RedisTelegramFocusPicker>();
        services.AddSingleton<Webhooks.TelegramWebhookHandler>();
        // The factory forwards to the singleton above, so the webhook endpoint and the poller
        // share one handler instance.
        services.AddSingleton<ValraVan.Plugin.Abstractions.Webhooks.IPluginWebhookHandler>(
            sp => sp.GetRequiredService<Webhooks.TelegramWebhookHandler>());
        services.AddHostedService<TelegramResponseRelay>();
        services.AddSingleton<ITelegramRunStatus, RedisTelegramRunStatus>();
        services.AddHostedService<TelegramProgressRelay>();
        services.AddHostedService<TelegramTriageNotifier>();
        // Heartbeat channel — implements both IUserActionPrompter and IUserAgentDispatcher
        // from the same singleton.
        services.AddSingleton<TelegramHeartbeatChannel>();
        services.AddSingleton<ValraVan.Application.Abstractions.Heartbeat.IUserActionPrompter>(
            sp => sp.GetRequiredService<TelegramHeartbeatChannel>());
        services.AddSingleton<ValraVan.Application.Abstractions.Heartbeat.IUserAgentDispatcher>(
            sp => sp.GetRequiredService<TelegramHeartbeatChannel>());
        services.AddSingleton<ValraVan.Application.Abstractions.Approval.IApprovalNotifier, TelegramApprovalNotifier>();
        services.AddSingleton<ValraVan.Application.Abstractions.Inbox.Escalation.IEscalationNotifier, TelegramEscalationNotifier>();
        // Webhook registration only runs when the env-var boot config has a token.
        if (!string.IsNullOrEmpty(configuration["Plugins:Telegram:BotToken"]))
            services.AddHostedService<TelegramWebhookRegistrar>();
        services.AddSingleton<TelegramPollTargets>();
        // The poller is built by hand from the resolved singletons, so it gets the same client,
        // handler, runtime config, binding store and poll targets registered above.
        services.AddHostedService(sp => new TelegramUpdatePoller(
            sp.GetRequiredService<ITelegramClient>(),
            sp.GetRequiredService<Webhooks.TelegramWebhookHandler>(),
            sp.GetRequiredService<ITelegramRuntimeConfig>(),
            sp.GetRequiredService<ITelegramBindingStore>(),
            sp.GetRequiredService<TelegramPollTargets>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<TelegramOptions>>(),
            sp.GetRequiredService<ILogger<TelegramUpdatePoller>>()));
        return services;
    }
}
