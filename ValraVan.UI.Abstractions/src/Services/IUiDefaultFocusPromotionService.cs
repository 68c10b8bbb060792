using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Promotes, attaches or ignores a signature that currently falls to the default focus.
/// </summary>
public interface IUiDefaultFocusPromotionService
{
    /// <summary>Promotes the signature to its own focus, optionally under a suggested name.</summary>
    Task<string> PromoteAsync(string signature, string? suggestedNameOverride = null,
        CancellationToken ct = default);

    /// <summary>Attaches the signature to an existing focus.</summary>
    Task<string> AttachAsync(string signature, string focusKey, CancellationToken ct = default);

    /// <summary>Ignores the signature, optionally for a limited time.</summary>
    Task<string> IgnoreAsync(string signature, TimeSpan? ttl, CancellationToken ct = default);
}
