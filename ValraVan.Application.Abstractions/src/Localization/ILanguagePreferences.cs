/*
 * Reads and writes a language for each user and a default language for each tenant; both getters
 * return a nullable string, so callers must handle null.
 */
namespace ValraVan.Application.Abstractions.Localization;

public interface ILanguagePreferences
{
    Task<string?> GetUserLanguageAsync(string tenantId, string userId, CancellationToken ct = default);
    Task SetUserLanguageAsync(string tenantId, string userId, string lang, CancellationToken ct = default);
    Task<string?> GetTenantDefaultAsync(string tenantId, CancellationToken ct = default);
    Task SetTenantDefaultAsync(string tenantId, string lang, CancellationToken ct = default);
}
