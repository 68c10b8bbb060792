namespace ValraVan.Application.Abstractions.Services;

/// <summary>
/// Per-user notification-opt-in contract.
/// </summary>
public interface INotificationPreferences
{
    /// <summary>
    /// Per user opt-in; a false result means no notification should be sent.
    /// </summary>
    Task<bool> WantsNotificationsAsync(string userId, CancellationToken ct = default);
}
