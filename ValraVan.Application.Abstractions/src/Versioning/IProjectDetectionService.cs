/*
 * Detects the projects in a repository at a git ref for a scope.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IProjectDetectionService
{
    Task<IReadOnlyList<DetectedProject>> DetectAsync(string repo, string gitRef, ScopeContext scope, CancellationToken ct = default);
}
