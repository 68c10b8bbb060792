using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Presentation layer for the lifecycle schemes.
/// </summary>
public interface IUiLifecycleSchemeService
{
    /// <summary>
    /// The platform's known scheme ids.
    /// </summary>
    IReadOnlyList<string> KnownSchemeIds();

    /// <summary>
    /// Reads one scheme, optionally at a given version.
    /// </summary>
    Task<UiSchemeDetail> GetAsync(string schemeId, int? version = null, CancellationToken ct = default);

    /// <summary>Submits the canonical scheme JSON for publishing.</summary>
    Task<UiSchemePublishResult> PublishAsync(string schemeJson, CancellationToken ct = default);
}
