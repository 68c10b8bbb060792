using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Localization;

/// <summary>
/// Reads and writes the active language selection: the viewer's own election and the tenant default.
/// </summary>
public interface ILanguageContext
{
    /// <summary>The resolved selection for the current request, with the layer it came from.</summary>
    Task<LanguageSelection> GetAsync(CancellationToken ct = default);

    /// <summary>Stores the viewer's own language election.</summary>
    Task SetUserLanguageAsync(string? lang, CancellationToken ct = default);

    /// <summary>The tenant's default language.</summary>
    Task<string?> GetTenantDefaultAsync(CancellationToken ct = default);

    /// <summary>Stores the tenant's default language.</summary>
    Task SetTenantDefaultAsync(string? lang, CancellationToken ct = default);
}

/// <summary>
/// Where the active language came from — what a settings surface reads to explain "you're seeing
/// Serbian because <b>{source}</b>", which is also what lets a viewer see a personal election get
/// overridden by their tenant.
/// </summary>
public enum LanguageSource
{
    /// <summary>The viewer's own election (MyLanguage setting).</summary>
    User,
    /// <summary>Their tenant's default (TenantDefaultLanguage setting).</summary>
    Tenant,
    /// <summary>No settings anywhere set a language — the one platform floor.</summary>
    PlatformFloor
}
