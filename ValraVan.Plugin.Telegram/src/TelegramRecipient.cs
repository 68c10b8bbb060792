namespace ValraVan.Plugin.Telegram;

/// <summary>A user's bound chat and the bot token to reach it with.</summary>
internal sealed record TelegramRecipient(TelegramBinding Binding, string BotToken)
{
    /// <summary>Null when the user has no bound chat or no bot token resolves for them.</summary>
    public static async Task<TelegramRecipient?> ResolveAsync(
        ITelegramBindingStore bindings, ITelegramRuntimeConfig runtime,
        string userId, string tenantId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(tenantId)) return null;
        var binding = await bindings.GetAsync(userId, tenantId, ct);
        if (binding is null) return null;
        var cfg = await runtime.GetForUserAsync(userId, tenantId, ct: ct);
        return cfg.IsConfigured ? new TelegramRecipient(binding, cfg.BotToken) : null;
    }
}
