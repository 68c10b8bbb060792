/*
 * Lists the known event types and sets or clears a behavior override that is keyed by content
 * type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Known event types and their per-content-type behavior overrides.</summary>
public interface IUiEventTypeService
{
    Task<IReadOnlyList<UiEventType>> ListAsync(CancellationToken ct = default);
    Task SetOverrideAsync(string contentType, string behavior, CancellationToken ct = default);
    /// <summary>
    /// Overrides are keyed by content type alone, so clearing one needs no behavior value.
    /// </summary>
    Task ClearOverrideAsync(string contentType, CancellationToken ct = default);
}
