using Dispatch;
using ValraVan.Plugin.Telegram.Commands;

namespace ValraVan.Plugin.Telegram.Handlers;

/// <summary>
/// Removes the user's binding. Idempotent —
/// re-unbinding an already-unbound user returns Success=true with no side effect.
/// </summary>
public sealed class ChannelUnbindHandler : ISendHandler<ChannelUnbindCommand>
{
    private readonly ITelegramBindingStore _bindings;
    private readonly TelegramPollTargets _pollTargets;

    public ChannelUnbindHandler(ITelegramBindingStore bindings, TelegramPollTargets pollTargets)
    {
        _bindings = bindings;
        _pollTargets = pollTargets;
    }

    public async Task HandleAsync(ChannelUnbindCommand message, CancellationToken ct)
    {
        // Removal runs before the poll target is dropped, and both are no-ops when nothing exists,
        // so repeated unbinds always report success.
        await _bindings.RemoveAsync(message.Context.UserId, message.Context.TenantId, ct);
        // Stop polling this user's bot (idempotent, no-op when not a target).
        _pollTargets.Remove(message.Context.UserId, message.Context.TenantId);
        message.Success = true;
    }
}
