namespace ValraVan.Plugin.Telegram;

/// <summary>Persistence for short-lived bind codes. Redis-backed.</summary>
public interface IBindCodeStore
{
    /// <summary>Issue a code that resolves to (userId, tenantId) on first redemption, valid until the supplied TTL elapses. Returns the code and its expiration.</summary>
    Task<(string Code, DateTime ExpiresAt)> IssueAsync(string userId, string tenantId, TimeSpan validity, CancellationToken ct = default);

    /// <summary>Atomically claim a code. Returns the redemption context for a valid unclaimed code; null when the code is unknown, expired or already claimed.</summary>
    Task<BindCodeRedemption?> RedeemAsync(string code, CancellationToken ct = default);
}
