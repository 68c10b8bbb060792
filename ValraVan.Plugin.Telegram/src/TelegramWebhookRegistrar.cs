using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// At start-up, registers the deployment bot's webhook (<c>setWebhook</c> with the configured URL
/// and secret token) when the transport is <see cref="TelegramTransport.Webhook"/>. Per-user bots
/// register on their bind request instead.
/// </summary>
public sealed class TelegramWebhookRegistrar : BackgroundService
{
    private readonly ITelegramClient _client;
    private readonly TelegramOptions _options;
    private readonly ILogger<TelegramWebhookRegistrar> _logger;

    public TelegramWebhookRegistrar(ITelegramClient client, IOptions<TelegramOptions> options, ILogger<TelegramWebhookRegistrar> logger)
    {
        _client = client;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_options.Transport != TelegramTransport.Webhook || !_client.IsConfigured)
            return;
        if (string.IsNullOrEmpty(_options.WebhookUrl) || string.IsNullOrEmpty(_options.WebhookSecret))
        {
            _logger.LogWarning("Telegram webhook not registered: Plugins:Telegram:WebhookUrl and WebhookSecret must both be set");
            return;
        }
        var ok = await _client.SetWebhookAsync(_options.WebhookUrl, _options.WebhookSecret, stoppingToken);
        if (ok)
            _logger.LogInformation("Telegram webhook registered at {Url}", _options.WebhookUrl);
        else
            _logger.LogWarning("Telegram setWebhook was refused for {Url}", _options.WebhookUrl);
    }
}
