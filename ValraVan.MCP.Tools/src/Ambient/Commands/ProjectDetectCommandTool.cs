/*
 * Handles a project-detection request by resolving the caller's scope, checking that the work unit
 * names a GitHub repository, and defaulting the git ref. It then asks the detection service for
 * the projects at that repo and ref. Each detected project becomes a DTO with its declared version
 * rendered as a string. The response carries the repo, the ref, the count and the list. A failed
 * scope or a failed parse returns a failed Result before the service is called.
 */
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// <b>projects_detect</b> — enumerate the distinct projects in a work-unit repository.
/// Read-only and delegated: it calls <see cref="IProjectDetectionService.DetectAsync"/>.
/// </summary>
public sealed class ProjectDetectCommandTool : IProjectDetectCommandHandler
{
    private readonly IProjectDetectionService _detection;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<ProjectDetectCommandTool> _logger;

    public ProjectDetectCommandTool(
        IProjectDetectionService detection,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<ProjectDetectCommandTool> logger)
    {
        _detection = detection;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<ProjectDetectResponse>> HandleAsync(ProjectDetectRequest request, CancellationToken cancellationToken = default)
    {
        // Scope is resolved before any input parsing, so an unscoped caller fails without remote
        // work, and its error is passed through unchanged.
        Result<ScopeContext> scoped = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scoped.IsSuccess) return Result<ProjectDetectResponse>.Failure(scoped.Error!);
        ScopeContext ctx = scoped.Value!;

        if (!TryParseGithubRepo(request.WorkUnit, out string repo))
            return Result<ProjectDetectResponse>.Failure(new Error("invalid_request", "workUnit must be a GitHub unit, e.g. 'github:owner/repo' (project detection currently supports GitHub)."));

        // A null, empty or whitespace ref falls back to "main"; for example, a Ref of "  " becomes
        // "main".
        string gitRef = string.IsNullOrWhiteSpace(request.Ref) ? "main" : request.Ref;

        IReadOnlyList<DetectedProject> detected = await _detection.DetectAsync(repo, gitRef, ctx, cancellationToken).ConfigureAwait(false);
        // A null DeclaredVersion stays null in the DTO rather than becoming an empty string.
        List<DetectedProjectDto> projects = detected.Select(p => new DetectedProjectDto(p.Id, p.Root, p.Language, p.ManifestPath, p.DeclaredVersion?.ToString())).ToList();
        _logger.LogDebug("projects_detect: {Repo}@{Ref} → {Count} project(s)", repo, gitRef, projects.Count);
        return Result<ProjectDetectResponse>.Success(new ProjectDetectResponse(repo, gitRef, projects.Count, projects));
    }

    /// <summary>Parses <c>github:owner/repo</c> (case-insensitive prefix) → <c>owner/repo</c>, or fails.</summary>
    public static bool TryParseGithubRepo(string workUnit, out string repo)
    {
        // Setting repo to empty first gives every false return a defined out value.
        repo = "";
        if (string.IsNullOrWhiteSpace(workUnit)) return false;
        // The split happens at the first colon only. A sep of -1 (no colon) or 0 (empty source) is
        // rejected below.
        int sep = workUnit.IndexOf(':');
        if (sep <= 0) return false;
        string source = workUnit[..sep].Trim();
        string value = workUnit[(sep + 1)..].Trim();
        if (!string.Equals(source, "github", StringComparison.OrdinalIgnoreCase)) return false;
        // Only a slash somewhere is required. For example, " GitHub : owner/repo " yields source
        // "GitHub" and value "owner/repo", which is accepted.
        if (value.Length == 0 || !value.Contains('/')) return false;
        repo = value;
        return true;
    }
}
