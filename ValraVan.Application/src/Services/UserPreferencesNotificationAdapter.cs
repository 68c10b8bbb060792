/*
 * Answers whether a user wants notifications by fetching that user's preferences on each call and
 * returning their Notifications flag. Any failure of the fetch is logged as a warning naming the
 * user.
 */
using ValraVan.Application.Abstractions.Services;
using ValraVan.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Application-layer adapter exposing <see cref="IUserPreferencesService"/>
/// opt-in flags through the <see cref="INotificationPreferences"/> port.
/// </summary>
/// <remarks>
/// A read failure defaults to "deliver".
/// </remarks>
public sealed class UserPreferencesNotificationAdapter : INotificationPreferences
{
    private readonly IUserPreferencesService _prefs;
    private readonly ILogger<UserPreferencesNotificationAdapter> _logger;

    public UserPreferencesNotificationAdapter(
        IUserPreferencesService prefs,
        ILogger<UserPreferencesNotificationAdapter> logger)
    {
        _prefs = prefs;
        _logger = logger;
    }

    public async Task<bool> WantsNotificationsAsync(
        string userId,
        CancellationToken ct = default)
    {
        try
        {
            var prefs = await _prefs.GetAsync(userId, ct).ConfigureAwait(false);
            return prefs.Notifications;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Notification-preference read failed for {UserId}; defaulting to deliver",
                userId);
            // The catch covers every exception, including cancellation through ct, so a cancelled
            // read also returns true.
            return true;
        }
    }
}
