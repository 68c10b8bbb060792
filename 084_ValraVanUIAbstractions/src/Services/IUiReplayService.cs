namespace ValraVan.UI.Abstractions.Services;

/// <summary>View-model for a replayable plugin (host-owned plugin row + App-side RawApi count).</summary>
public record UiReplayPlugin(string PluginKey, string DisplayName, int ContainerCount);

/// <summary>View-model for one ingested payload container (a single import call's payload column).</summary>
public record UiReplayContainer(
    Guid IngestionEventId,
    string IdempotencyKey,
    string? Source,
    string? ResourceKind,
    string? Label,
    string CaptureBasis,
    DateTime ReceivedUtc,
    int ChildItemCount);

/// <summary>View-model for one record within a container; Payload is the original parsed JSON string.</summary>
public record UiReplayItem(
    Guid ItemId,
    string? AggregateKey,
    string? AggregateType,
    string OutcomeKind,
    string? QuarantineCode,
    string? QuarantineReason,
    string? Payload);

/// <summary>Paged item list with an opaque forward cursor.</summary>
public record UiReplayItemsPage(IReadOnlyList<UiReplayItem> Items, string? NextCursor);

/// <summary>Running replay tallies.</summary>
public record UiReplayStatus(
    int ItemsTotal,
    int ItemsReplayed,
    int Succeeded,
    int Failed,
    string? CurrentItemId);

/// <summary>Terminal result of a whole-container replay.</summary>
public record UiReplayContainerResult(
    bool Success,
    string? Error,
    int ItemsReplayed,
    int Succeeded,
    int Failed);

/// <summary>
/// Plugin replay datasource + container re-run. Tenant comes from UiScopeResolver
/// inside the implementation; no tenant parameters here.
/// </summary>
public interface IUiReplayService
{
    /// <summary>Plugins with at least one container.</summary>
    Task<IReadOnlyList<UiReplayPlugin>> ListPluginsAsync(CancellationToken ct = default);

    /// <summary>Containers for a plugin.</summary>
    Task<IReadOnlyList<UiReplayContainer>> ListContainersAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>Items for a container (idempotency key), cursor-paged.</summary>
    Task<UiReplayItemsPage> ListItemsAsync(string pluginKey, string containerId, string? cursor, CancellationToken ct = default);

    /// <summary>Re-runs every item of a container.</summary>
    Task<UiReplayContainerResult> ReplayContainerAsync(
        string pluginKey,
        string containerId,
        IProgress<UiReplayStatus>? progress = null,
        CancellationToken ct = default);
}
