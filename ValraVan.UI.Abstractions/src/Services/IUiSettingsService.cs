using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiSettingsService
{
    /// <summary>
    /// Preferences are keyed by user id; the primer flag, however, is keyed by user and current
    /// workspace together.
    /// </summary>
    Task<UiUserPreferences> GetAsync(string userId, CancellationToken ct = default);
    Task SaveAsync(string userId, UiUserPreferences preferences, CancellationToken ct = default);

    /// <summary>First-login workspace primer: true when this (user, workspace) has already dismissed it.</summary>
    Task<bool> GetWorkspacePrimerDismissedAsync(string userId, CancellationToken ct = default);

    /// <summary>Marks the current (user, workspace) as having seen the primer; never shown there again.</summary>
    Task DismissWorkspacePrimerAsync(string userId, CancellationToken ct = default);

    /// <summary>Marks the user's inbox/notification counter as seen now.</summary>
    Task MarkInboxSeenAsync(string userId, CancellationToken ct = default);
}
