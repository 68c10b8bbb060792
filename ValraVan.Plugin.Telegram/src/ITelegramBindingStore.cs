namespace ValraVan.Plugin.Telegram;

/// <summary>Persistence for the (UserId, TenantId) → (ChatId, Username) binding. Redis-backed.</summary>
public interface ITelegramBindingStore
{
    /// <summary>
    /// Bindings are keyed by user and tenant, so saving under an occupied key presumably replaces
    /// that binding; the identity mover checks the slot first for that reason.
    /// </summary>
    Task SaveAsync(TelegramBinding binding, CancellationToken ct = default);
    Task<TelegramBinding?> GetAsync(string userId, string tenantId, CancellationToken ct = default);
    /// <summary>
    /// A chat lookup lets an inbound update find its binding without knowing the user.
    /// </summary>
    Task<TelegramBinding?> GetByChatAsync(long chatId, CancellationToken ct = default);
    IAsyncEnumerable<TelegramBinding> GetByTenantAsync(string tenantId, CancellationToken ct = default);
    /// <summary>Every binding this store knows about across all tenants.</summary>
    IAsyncEnumerable<TelegramBinding> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Both the unbind handler and the identity mover call this without checking for a binding
    /// first.
    /// </summary>
    Task RemoveAsync(string userId, string tenantId, CancellationToken ct = default);
}
