/*
 * Links a focus to a parent snapshot, lists its commit chain, and imports from a source snapshot
 * into a target focus.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusChainStore
{
    Task LinkAsync(string focusKey, string parentSnapshotId, CancellationToken ct = default);
    Task<IReadOnlyList<FocusCommitSummary>> GetChainAsync(string focusKey, CancellationToken ct = default);
    Task ImportFromCommitAsync(string targetFocusKey, string sourceSnapshotId, FocusImportOptions options, CancellationToken ct = default);
}
