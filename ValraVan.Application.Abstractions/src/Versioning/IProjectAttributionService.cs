/*
 * Maps a unit of work's changed paths to attributed lines, given a tenant, source, base line, an
 * optional git ref and an optional pull request number.
 */
namespace ValraVan.Application.Abstractions.Versioning;

public interface IProjectAttributionService
{
    Task<IReadOnlyList<AttributedLine>> ResolveLinesAsync(
        string tenantId,
        string source,
        string unitOfWork,
        string baseLine,
        string? gitRef,
        IReadOnlyList<string> changedPaths,
        int? pullRequestNumber = null,
        CancellationToken ct = default);
}
