/*
 * Commits a focus from a request, reads its snapshot, and lists committed summaries, 50 by
 * default.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusCommitCoordinator
{
    Task<FocusCommitResult> CommitAsync(string focusKey, FocusCommitRequest request, CancellationToken ct = default);
    Task<FocusCommitSnapshot> GetSnapshotAsync(string focusKey, CancellationToken ct = default);
    Task<IReadOnlyList<FocusCommitSummary>> ListCommittedAsync(int count = 50, CancellationToken ct = default);
}
