using Dispatch;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Telegram.Commands;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Telegram.Handlers;

/// <summary>
/// Registers the Telegram webhook
/// against the current host and issues a per-request bind code. The user opens
/// <c>t.me/{BotUsername}?start={Code}</c> in the bot UI, which posts the code back to our
/// webhook, where it is redeemed into a (UserId, TenantId, ChatId) binding.
/// </summary>
public sealed class ChannelBindRequestHandler : ISendHandler<ChannelBindRequestCommand>
{
    /// <summary>
    /// Five minutes bounds how long a link code can be redeemed; the expiry returned by the store
    /// is what the response reports.
    /// </summary>
    private static readonly TimeSpan CodeValidity = TimeSpan.FromMinutes(5);

    private readonly ITelegramRuntimeConfig _runtimeConfig;
    private readonly IBindCodeStore _bindCodes;
    private readonly ITelegramClient _client;
    private readonly IPluginConfigurationService _config;
    private readonly TenantHostingOptions _hosting;
    private readonly TelegramOptions _options;
    private readonly TelegramPollTargets _pollTargets;
    private readonly ILogger<ChannelBindRequestHandler> _logger;

    /// <summary>
    /// The legacy webhook-URL path segment from earlier revisions. Present only as a detection
    /// sentinel: a tenant whose persisted WebhookUrl ends in it still carries the old derivation,
    /// so the handler re-derives rather than echoing that value back.
    /// </summary>
    internal const string LegacyWebhookPath = "/api/integrations/telegram/webhook";

    public ChannelBindRequestHandler(
        ITelegramRuntimeConfig runtimeConfig,
        IBindCodeStore bindCodes,
        ITelegramClient client,
        IPluginConfigurationService config,
        IOptions<TenantHostingOptions> hosting,
        IOptions<TelegramOptions> options,
        TelegramPollTargets pollTargets,
        ILogger<ChannelBindRequestHandler> logger)
    {
        // Missing options fall back to defaults, so the transport check below always has a value
        // to read.
        _options = options?.Value ?? new TelegramOptions();
        _pollTargets = pollTargets;
        _runtimeConfig = runtimeConfig;
        _bindCodes = bindCodes;
        _client = client;
        _config = config;
        _hosting = hosting?.Value ?? new TenantHostingOptions();
        _logger = logger;

    }

    public async Task HandleAsync(ChannelBindRequestCommand message, CancellationToken ct)
    {
        var userId = message.Context.UserId;
        var tenantId = message.Context.TenantId;

        // The empty third argument is passed the same way by the status handler.
        var cfg = await _runtimeConfig.GetForUserAsync(userId, tenantId, string.Empty, ct);
        // Every failed resolution lands here; only the vault-unavailable status gets its own error
        // code, so callers can tell retrying apart from configuring.
        if (!cfg.IsConfigured)
        {
            // Vault unreachable walks the same path as having no token — say
            // so, because the fix is "try again", not "go configure the plugin".
            if (cfg.ResolveStatus == TelegramResolveStatus.VaultUnavailable)
            {
                throw new PluginException(
                    "Couldn't read your Telegram credentials from Vault. This is usually transient — " +
                    "try again in a few seconds. If it persists, check API logs for Vault connectivity.",
                    "VAULT_UNAVAILABLE");
            }
            throw new PluginException(
                "Telegram is not configured for this user. Save a bot token under Plugins → Telegram → Settings first.",
                "CHANNEL_NOT_CONFIGURED");
        }
        // The bot username is required on both transports because the response builds the t.me
        // link from it.
        if (string.IsNullOrEmpty(cfg.BotUsername))
        {
            throw new PluginException(
                "Telegram BotUsername is not configured. Save it under Plugins → Telegram → Settings.",
                "CONFIG_NOT_BOUND");
        }

        if (_options.Transport == TelegramTransport.Webhook)
        {
            // The secret goes to setWebhook, so without it Telegram could not authenticate
            // callbacks; the check runs before any URL is derived or persisted.
            if (string.IsNullOrEmpty(cfg.WebhookSecret))
            {
                throw new PluginException(
                    "Telegram WebhookSecret could not be resolved or generated. Check Vault connectivity in API logs.",
                    "WEBHOOK_SECRET_UNAVAILABLE");
            }

            // Registering again on every bind request is harmless because setWebhook with the same
            // URL and secret is a no-op.
            var effectiveWebhookUrl = await EnsureWebhookUrlAsync(cfg.WebhookUrl, tenantId, ct);

            var registered = await _client.SetWebhookWithTokenAsync(cfg.BotToken, effectiveWebhookUrl, cfg.WebhookSecret, ct);
            if (!registered)
            {
                throw new PluginException(
                    "Telegram setWebhook rejected the configuration. Common causes: HTTPS not reachable from " +
                    "the public internet, BotToken invalid, or Telegram API outage. Check the API logs for the " +
                    "response body.",
                    "TELEGRAM_SETWEBHOOK_FAILED");
            }
        }
        else
        {
            // Long-polling: nothing to register. Start polling this user's own bot from the
            // next tick — before their first bind even, so no incoming update is missed. The
            // stored handle is only a label.
            _pollTargets.Add(userId, tenantId, message.Context.Email ?? string.Empty);
            _logger.LogInformation("Telegram bind requested under Polling transport — no webhook to register; polling this user's bot from now on");
        }

        // The code is issued only after transport setup succeeds, so a failed webhook registration
        // never leaves a live code behind.
        var (code, expiresAt) = await _bindCodes.IssueAsync(userId, tenantId, CodeValidity, ct);

        _logger.LogInformation(
            "Issued Telegram bind code for user {UserId}/{TenantId}, expires at {ExpiresAt}",
            userId, tenantId, expiresAt);

        message.Response = new ChannelBindRequestResponse(
            BindCode: code,
            BotUsername: cfg.BotUsername,
            BotUrl: $"https://t.me/{cfg.BotUsername}?start={code}",
            ExpiresAt: expiresAt);
    }

    /// <summary>
    /// Resolves the tenant's effective webhook URL, deriving + persisting the canonical one
    /// when the stored value is unusable — empty, or still the legacy derivation.
    /// Returns the input unchanged when it is a custom URL.
    /// </summary>
    private async Task<string> EnsureWebhookUrlAsync(string current, string tenantId, CancellationToken ct)
    {
        // A value ending in the legacy path came from the old derivation, so treat it exactly
        // like an empty value: the lazy derivation is what refreshes a stale persisted
        // WebhookUrl. Custom URLs never carry this path and pass through untouched.
        if (!string.IsNullOrEmpty(current) && !current.EndsWith(LegacyWebhookPath, StringComparison.Ordinal))
        {
            return current;
        }

        var primary = _hosting.PrimaryHostname;
        // The primary hostname is the only input to derivation, so with no hostname and no usable
        // stored value there is nothing to register.
        if (string.IsNullOrEmpty(primary))
        {
            throw new PluginException(
                "Cannot derive webhook URL — Tenant:PrimaryHostname is not configured. Set the " +
                "tenant hostname env var (TENANT_PRIMARY_HOSTNAME in the tenant compose) or " +
                "write Plugins:Telegram:WebhookUrl directly to Vault via the orchestrator " +
                "scripts (see ops/staging/scripts/). WebhookUrl is runtime-managed (not in the " +
                "manifest's requiredConfig) so it doesn't surface in the admin Settings UI.",
                "WEBHOOK_URL_NOT_RESOLVABLE");
        }

        var derived = "https://webhooks." + primary + "/telegram";
        // The scope has a null user id, so the derived URL is written at tenant scope and shared
        // by every user in the tenant.
        var scope = new ScopeContext { TenantId = tenantId, UserId = null };
        await _config.SetAsync("telegram", "Plugins:Telegram:WebhookUrl", derived, scope);
        _logger.LogInformation("Derived Telegram WebhookUrl={Url} for tenant {Tenant}", derived, tenantId);
        return derived;
    }
}
