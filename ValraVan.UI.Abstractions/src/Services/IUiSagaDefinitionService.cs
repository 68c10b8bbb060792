namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Definitions are versioned per saga id; a null version means the latest, and instantiation only
/// ever uses published versions.
/// </summary>
public interface IUiSagaDefinitionService
{
    /// <summary>
    /// One row per saga id and version pair, carrying its status and creation time.
    /// </summary>
    Task<IReadOnlyList<UiSagaDefinitionRow>> ListAsync(CancellationToken ct = default);

    /// <summary>Loads definition JSON for (sagaId, version). Resolves latest when version omitted.</summary>
    Task<string?> GetJsonAsync(string sagaId, int? version = null, CancellationToken ct = default);

    /// <summary>Upserts at the version declared in the JSON. Publishes when new; updates draft in place when existing version is Draft.</summary>
    Task UpsertAsync(string sagaId, string json, CancellationToken ct = default);

    /// <summary>Starts a saga from a published definition. Resolves latest published when version omitted.</summary>
    Task<string> InstantiateAsync(string sagaId, int? version = null, CancellationToken ct = default);
}
