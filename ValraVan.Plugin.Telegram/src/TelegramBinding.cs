/*
 * Links a user and tenant to a chat id and username, with the time of binding.
 */
namespace ValraVan.Plugin.Telegram;

public sealed record TelegramBinding
{
    public required string UserId { get; init; }
    public required string TenantId { get; init; }
    public required long ChatId { get; init; }
    public required string Username { get; init; }
    /// <summary>
    /// Defaults to the UTC time at construction unless an initializer sets it.
    /// </summary>
    public DateTime BoundAt { get; init; } = DateTime.UtcNow;
}
