namespace ValraVan.Application.Interfaces;

/// <summary>
/// The user's OWN, Qdrant-persisted preferences — the first per-user-overrides-workspace
/// vertical. Deliberately separate from the client-personalization-surface hierarchy
/// (sector manifest, workspace, policies, user): that one is a capability CEILING a
/// workspace may seed defaults into and a selection may NEVER exceed. These are
/// free-choice per-user values (exact LLM id, bot id, dashboard shape), never clamped
/// and never consulted by validation.
/// </summary>
public interface IUserPreferencesService
{
    /// <summary>
    /// Returns the user's envelope. A never-saved user gets a REAL document — stored
    /// empty defaults, a version, a timestamp — so write paths and change detection
    /// always have something concrete to compare against.
    /// </summary>
    Task<UserPreferences> GetAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the user's envelope wholesale, stamping UpdatedAt and bumping Version
    /// (both server-owned — a Version in the body is ignored, never honored).
    /// </summary>
    Task SaveAsync(string userId, UserPreferences preferences, CancellationToken cancellationToken = default);
}
