using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Versioning;

/// <summary>
/// Per-project versioning (section <c>Versioning:PerProject</c>): which work units are versioned
/// per detected project rather than as one line.
/// </summary>
public sealed class ProjectAttributionOptions
{
    /// <summary>When true, every GitHub work unit is versioned per project.</summary>
    public bool DefaultPerProject { get; set; }

    /// <summary>Work units (<c>source:unit</c>, e.g. <c>github:owner/repo</c>) opted in explicitly.</summary>
    public List<string> Units { get; set; } = [];
}

/// <summary>
/// Attributes changed paths to version lines. A work unit not versioned per project keeps one
/// line, the base line, for all its paths. One that is gets a line per detected project the
/// change touches, named <c>{baseLine}/{project root}</c>; a path under no project stays on the
/// base line.
/// </summary>
public sealed class ProjectAttributionService : IProjectAttributionService
{
    private readonly IProjectDetectionService _detection;
    private readonly ProjectAttributionOptions _options;

    public ProjectAttributionService(IProjectDetectionService detection, IOptions<ProjectAttributionOptions> options)
    {
        _detection = detection;
        _options = options.Value;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AttributedLine>> ResolveLinesAsync(
        string tenantId, string source, string unitOfWork, string baseLine, string? gitRef,
        IReadOnlyList<string> changedPaths, int? pullRequestNumber = null, CancellationToken ct = default)
    {
        var perProject = source == "github"
            && (_options.DefaultPerProject || _options.Units.Contains($"{source}:{unitOfWork}", StringComparer.OrdinalIgnoreCase));
        if (!perProject) return [new AttributedLine(baseLine, null, changedPaths)];

        var scope = ScopeContext.FromAuthenticated("system", tenantId);
        var projects = (await _detection.DetectAsync(unitOfWork, gitRef ?? "main", scope, ct).ConfigureAwait(false))
            .Where(p => p.Root.Length > 0)
            .OrderByDescending(p => p.Root.Length)
            .ToList();

        return changedPaths
            .GroupBy(path => projects.FirstOrDefault(p => path.Replace('\\', '/').StartsWith(p.Root + "/", StringComparison.Ordinal)))
            .Select(g => g.Key is null
                ? new AttributedLine(baseLine, null, g.ToList())
                : new AttributedLine($"{baseLine}/{g.Key.Root}", g.Key.Id, g.ToList()))
            .ToList();
    }
}
