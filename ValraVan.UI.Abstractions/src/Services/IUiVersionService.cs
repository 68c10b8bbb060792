namespace ValraVan.UI.Abstractions.Services;

/// <summary>View-model for one retained finalization preview page.</summary>
public record UiVersionLedgerPage(int? Major, int? Minor, int? Patch, string Notes, string Path);

/// <summary>
/// Versioning actions. The shell's implementation resolves the active tenant from its own scope;
/// callers pass WorkUnitId/Line only.
/// </summary>
public interface IUiVersionService
{
    /// <summary>
    /// The tenant is resolved inside the implementation, so every method addresses a lineage only
    /// by work unit id and line.
    /// </summary>
    Task<IReadOnlyList<UiVersionLedger>> ListAsync(CancellationToken ct = default);
    Task<string> PreviewChangelogAsync(string workUnitId, string line, CancellationToken ct = default);
    /// <summary>
    /// Notes may be null; OutwardPending in the result signals publication succeeded locally but
    /// outward delivery still needs RetryOutwardAsync.
    /// </summary>
    Task<UiVersionFinalizeResult> PublishAsync(string workUnitId, string line, string? notes, CancellationToken ct = default);
    Task<UiVersionFinalizeResult> RetryOutwardAsync(string workUnitId, string line, CancellationToken ct = default);
    Task AdvanceStageAsync(string workUnitId, string line, string toStage, CancellationToken ct = default);
    Task SpawnLineAsync(string workUnitId, string fromLine, string newLine, string boundBranch, CancellationToken ct = default);
    /// <summary>
    /// The result reports the from and to majors, whether the due date slipped, and an optional
    /// narrowed status vocabulary.
    /// </summary>
    Task<UiMajorBumpResult> InitiateMajorBumpAsync(string workUnitId, string fromLine, string reason, string initialStage, CancellationToken ct = default);
    Task StartPreReleaseCycleAsync(string workUnitId, string line, CancellationToken ct = default);
}
