using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Plugin-private per-user Telegram configuration info.
/// Reads bot token id &amp; webhook secret id (not values) from IUserPreferencesService.
/// </summary>
public interface ITelegramRuntimeConfig
{
    /// <summary>
    /// Get resolved connection details for an inbound user.
    /// </summary>
    Task<TelegramRuntimeOptions> GetForUserAsync(
        string userId,
        string tenantId,
        string email = "",
        CancellationToken ct = default);
}

/// <summary>
/// Why a credential resolution did (not) succeed — lets the reply reporter give an
/// actionable, accurate message (fix vs wait vs admin) instead of "not configured".
/// </summary>
public enum TelegramResolveStatus
{
    /// <summary>Resolved (or resolved to nothing).</summary>
    Ok,
    /// <summary>Vault secret-resolver unreachable — transient, advise retry/admin.</summary>
    VaultUnavailable,
    /// <summary>No Telegram connection configured for this user.</summary>
    NotConfigured,
}
