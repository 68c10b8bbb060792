/*
 * Maps UI preference reads and writes onto the user-preferences service. Each operation loads the
 * user's full stored record first; writes change only their own fields, stamp UpdatedAt in UTC,
 * and save the whole record back.
 */
using ValraVan.Application.Interfaces;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiSettingsService"/> — backed by the
/// app's existing <see cref="IUserPreferencesService"/>.
/// </summary>
public sealed class ServerSettingsService : IUiSettingsService
{
    private readonly IUserPreferencesService _preferencesService;
    private readonly ILogger<ServerSettingsService> _logger;

    public ServerSettingsService(
        IUserPreferencesService preferencesService,
        ILogger<ServerSettingsService> logger)
    {
        _preferencesService = preferencesService;
        _logger = logger;
    }

    /// <summary>
    /// Only four fields are exposed; the primer and inbox fields have their own methods.
    /// </summary>
    public async Task<UiUserPreferences> GetAsync(string? userId, CancellationToken ct)
    {
        var prefs = await _preferencesService.GetAsync(userId, ct);
        return new UiUserPreferences
        {
            Notifications = prefs.Notifications,
            AutoSaveFocusSessions = prefs.AutoSaveFocusSessions,
            DefaultFocusMode = prefs.DefaultFocusMode,
            MaxFocusItems = prefs.MaxFocusItems,
        };
    }

    /// <summary>
    /// All four UI fields overwrite the stored values, even those the caller left unchanged.
    /// </summary>
    public async Task SaveAsync(string? userId, UiUserPreferences preferences, CancellationToken ct)
    {
        // Load the existing record so fields not edited here are kept.
        var existing = await _preferencesService.GetAsync(userId, ct);

        existing.Notifications = preferences.Notifications;
        existing.AutoSaveFocusSessions = preferences.AutoSaveFocusSessions;
        existing.DefaultFocusMode = preferences.DefaultFocusMode;
        existing.MaxFocusItems = preferences.MaxFocusItems;
        existing.UpdatedAt = DateTime.UtcNow;

        await _preferencesService.SaveAsync(userId, existing, ct);
    }

    public async Task<bool> GetWorkspacePrimerDismissedAsync(string? userId, CancellationToken ct)
    {
        var prefs = await _preferencesService.GetAsync(userId, ct);
        return prefs.WorkspacePrimerDismissed;
    }

    public async Task DismissWorkspacePrimerAsync(string? userId, CancellationToken ct)
    {
        var prefs = await _preferencesService.GetAsync(userId, ct);
        // An already dismissed primer returns without saving, so UpdatedAt keeps its earlier
        // value.
        if (prefs.WorkspacePrimerDismissed) return;
        prefs.WorkspacePrimerDismissed = true;
        prefs.UpdatedAt = DateTime.UtcNow;
        await _preferencesService.SaveAsync(userId, prefs, ct);
    }

    public async Task MarkInboxSeenAsync(string? userId, CancellationToken ct)
    {
        // A null or empty user id does nothing here, while the other methods pass it through to
        // the preferences service.
        if (string.IsNullOrEmpty(userId)) return;
        try
        {
            var prefs = await _preferencesService.GetAsync(userId, ct);
            prefs.InboxLastSeenAt = DateTime.UtcNow;
            prefs.UpdatedAt = DateTime.UtcNow;
            await _preferencesService.SaveAsync(userId, prefs, ct);
        }
        catch (Exception ex)
        {
            // Non-fatal: the inbox-last-seen stamp is simply not updated.
            _logger.LogWarning(ex, "Could not stamp inbox-last-seen for user {User}", userId);
        }
    }
}
