/*
 * Detects projects in a repository through two github plugin operations: git:tree lists the files,
 * and repo:contents fetches each manifest a provider claims. ExecAsync wraps every plugin call and
 * turns failures into null. ReadFileAsync decodes the base64 file body. Each provider claims over
 * the whole tree, and each claimed manifest becomes one project. The final list is sorted by root,
 * then language.
 */
using System.Text;
using System.Text.Json;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Versioning;

/// <summary>
/// Finds the projects of a GitHub repository at a ref by their manifest files: the repository
/// tree is read through the <c>github</c> plugin, every <see cref="IVersioningProvider"/> claims
/// its manifests, and each claimed manifest is read for its declared version.
/// </summary>
public sealed class ProjectDetectionService : IProjectDetectionService
{
    private readonly IPluginRegistry _plugins;
    private readonly IEnumerable<IVersioningProvider> _providers;
    private readonly ILogger<ProjectDetectionService> _logger;

    public ProjectDetectionService(IPluginRegistry plugins, IEnumerable<IVersioningProvider> providers, ILogger<ProjectDetectionService> logger)
    {
        _plugins = plugins;
        _providers = providers;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>Nothing is detected when the github plugin is not loaded or the tree cannot be read.</remarks>
    public async Task<IReadOnlyList<DetectedProject>> DetectAsync(string repo, string gitRef, ScopeContext scope, CancellationToken ct = default)
    {
        // Without the plugin, detection returns an empty list and logs nothing.
        if (!_plugins.HasPlugin("github")) return [];

        var tree = await ExecAsync("git:tree", new { repo, @ref = gitRef }, scope, ct).ConfigureAwait(false);
        // A failed call, a missing "tree" property and a non-array value are all treated alike.
        if (tree is null || !tree.Value.TryGetProperty("tree", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning("Project detection: no tree for {Repo}@{Ref}", repo, gitRef);
            return [];
        }

        // Only entries typed "blob" that carry a path are kept, so entries of other types are
        // dropped.
        var paths = entries.EnumerateArray()
            .Where(e => e.TryGetProperty("type", out var t) && t.GetString() == "blob" && e.TryGetProperty("path", out _))
            .Select(e => e.GetProperty("path").GetString()!)
            .ToList();
        var repoTree = new RepoTree(paths);

        var projects = new List<DetectedProject>();
        foreach (var provider in _providers)
        {
            foreach (var manifest in provider.Claim(repoTree))
            {
                var root = provider.RootFor(manifest);
                // Manifests are fetched one at a time, one plugin call each.
                var content = await ReadFileAsync(repo, manifest, gitRef, scope, ct).ConfigureAwait(false);
                // A manifest that cannot be read still yields a project, with a null version.
                var version = content is null ? null : provider.ReadVersion(manifest, content);
                // The id is "{Language}:{root}". An empty root becomes ".", so a node manifest at
                // the repository root gives "node:." and one under web gives "node:web".
                projects.Add(new DetectedProject(
                    $"{provider.Language}:{(root.Length == 0 ? "." : root)}", root, provider.Language, manifest, version));
            }
        }

        // Ordinal sorting gives a stable order for the same tree, whatever order the providers run
        // in.
        return projects.OrderBy(p => p.Root, StringComparer.Ordinal).ThenBy(p => p.Language, StringComparer.Ordinal).ToList();
    }

    private async Task<string?> ReadFileAsync(string repo, string path, string gitRef, ScopeContext scope, CancellationToken ct)
    {
        var file = await ExecAsync("repo:contents", new { repo, path, @ref = gitRef }, scope, ct).ConfigureAwait(false);
        // A failed call or a missing or null content value yields null.
        if (file is null || !file.Value.TryGetProperty("content", out var content) || content.GetString() is not { } encoded) return null;
        try
        {
            // Line breaks are stripped before decoding. Invalid base64 raises FormatException,
            // which maps to null.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Replace("\n", string.Empty)));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private async Task<JsonElement?> ExecAsync(string op, object parameters, ScopeContext scope, CancellationToken ct)
    {
        try
        {
            PluginResult r = await _plugins.ExecuteAsync("github", new PluginRequest
            {
                Operation = PluginOperation.Execute,
                OperationString = op,
                Parameters = JsonSerializer.SerializeToDocument(parameters),
                Context = scope,
            }, ct).ConfigureAwait(false);
            // Clone yields an element that does not depend on the result's JsonDocument.
            return r.Success && r.Item is not null ? r.Item.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every exception except cancellation is logged and becomes null; cancellation
            // propagates to the caller.
            _logger.LogWarning(ex, "Project detection: github {Op} failed", op);
            return null;
        }
    }
}
