/*
 * Answers a status request by reading the user's runtime config and stored binding for the
 * context's user and tenant, then writing a ChannelStatusResponse onto the command. The two reads
 * are independent, so a user can show IsConfigured true with no binding, or a binding while no
 * longer configured.
 */
using Dispatch;
using ValraVan.Plugin.Telegram.Commands;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram.Handlers;

/// <summary>
/// Returns the user's current binding state.
/// Goes through <see cref="ITelegramRuntimeConfig.GetForUserAsync"/> so the BotToken resolves from
/// Vault rather than the env-only stub-Settings bag.
/// </summary>
public sealed class ChannelStatusHandler : ISendHandler<ChannelStatusCommand>
{
    private readonly ITelegramBindingStore _bindings;
    private readonly ITelegramRuntimeConfig _runtimeConfig;
    private readonly ILogger<ChannelStatusHandler> _logger;

    public ChannelStatusHandler(
        ITelegramBindingStore bindings,
        ITelegramRuntimeConfig runtimeConfig,
        ILogger<ChannelStatusHandler> logger)
    {
        _bindings = bindings;
        _runtimeConfig = runtimeConfig;
        _logger = logger;
    }

    public async Task HandleAsync(ChannelStatusCommand message, CancellationToken ct)
    {
        var userId = message.Context.UserId;
        var tenantId = message.Context.TenantId;

        // The config lookup is awaited even when no binding exists, so IsConfigured is filled in
        // either case.
        var cfg = await _runtimeConfig.GetForUserAsync(userId, tenantId, string.Empty, ct);
        var binding = await _bindings.GetAsync(userId, tenantId, ct);
        // Bound is true only when the store returned a record; Username, ChatId and BoundAt are
        // null when it returned none.
        message.Response = new ChannelStatusResponse(
            Bound: binding is not null,
            Username: binding?.Username,
            ChatId: binding?.ChatId,
            BoundAt: binding?.BoundAt,
            IsConfigured: cfg.IsConfigured,
            LastInboundAt: null);
    }
}
