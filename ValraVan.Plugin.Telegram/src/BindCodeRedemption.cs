namespace ValraVan.Plugin.Telegram;

/// <summary>The user and tenant a redeemed bind code was issued for.</summary>
public sealed record BindCodeRedemption(string UserId, string TenantId);
