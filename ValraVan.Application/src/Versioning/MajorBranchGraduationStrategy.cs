using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>major-branch</c> <see cref="IGraduationStrategy"/>: closes the predecessor line, cuts a
/// fresh line <c>major/v{K+1}</c> beginning at <c>0.0.0</c>, remembers the predecessor, and — when
/// the work unit's source is <c>github</c> and that plugin is loaded — cuts a real branch at the
/// default branch's current HEAD. The branch cut is best-effort: the line is recorded either way,
/// and a failed cut is reported in the result so ops can create the branch manually.
/// </summary>
public sealed class MajorBranchGraduationStrategy : IGraduationStrategy
{
    private readonly IVersionLedgerRepository _ledgers;
    private readonly IPluginRegistry _plugins;
    private readonly ILogger<MajorBranchGraduationStrategy> _logger;

    public MajorBranchGraduationStrategy(
        IVersionLedgerRepository ledgers,
        IPluginRegistry plugins,
        ILogger<MajorBranchGraduationStrategy> logger)
    {
        _ledgers = ledgers;
        _plugins = plugins;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Topology => "major-branch";

    /// <inheritdoc />
    public async Task<MajorBumpResult> ExecuteAsync(
        string tenantId,
        string workUnitId,
        VersionLedger fromLedger,
        string reason,
        ScopeContext scope,
        string initialStage,
        CancellationToken ct = default)
    {
        // The new line number derives from the last finalized version. For example, 2.4.1 has
        // major 2, so the new line is "major/v3".
        int fromMajor = VersionLedger.MajorOf(fromLedger.LastFinalized);
        string newLine = $"major/v{fromMajor + 1}";

        // 1. Close the predecessor line.
        fromLedger.InitiateMajorBump(newLine, reason);
        await _ledgers.SaveAsync(fromLedger, ct).ConfigureAwait(false);

        // 2. Create the fresh line — version begins at 0.0.0, and it remembers
        //    which line the cut came off.
        VersionLedger fresh = VersionLedger.Create(
            tenantId, workUnitId, newLine, "0.0.0", newLine, fromLedger.Line, staged: true,
            initialStage: initialStage);
        await _ledgers.SaveAsync(fresh, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Major bump: cut line {NewLine} off {FromLine} for {WorkUnit} (tenant {TenantId})",
            newLine, fromLedger.Line, workUnitId, tenantId);

        // 3. Cut the real branch through the plugin, at the work unit's current HEAD —
        //    best-effort: the line is already recorded.
        (bool cut, bool attempted, string? cutError) = await CutBranchAsync(workUnitId, newLine, scope, ct)
            .ConfigureAwait(false);

        return new MajorBumpResult(workUnitId, fromLedger.Line, newLine, "0.0.0", cut, attempted, cutError);
    }

    // ---------------- branch cut (plugin) ----------------

    private async Task<(bool Cut, bool Attempted, string? Error)> CutBranchAsync(
        string workUnitId, string newLine, ScopeContext scope, CancellationToken ct)
    {
        int colon = workUnitId.IndexOf(':', StringComparison.Ordinal);
        // An id must have the form "source:rest" with both sides non-empty. Without that there is
        // no branch cut, and the result reports it as not cut and not attempted.
        if (colon <= 0 || colon == workUnitId.Length - 1)
        {
            return (false, false, $"Work unit id '{workUnitId}' has no source prefix — no branch cut.");
        }

        string source = workUnitId[..colon];
        string unitOfWork = workUnitId[(colon + 1)..];
        // Only the "github" source has a branch-cut action, and the comparison is case-sensitive.
        if (source != "github")
        {
            return (false, false, $"No branch-cut action defined for source '{source}'.");
        }

        if (!_plugins.HasPlugin("github"))
        {
            return (false, false, "Plugin 'github' is not loaded — branch cut skipped.");
        }

        try
        {
            // Base the fresh line at the work unit's current HEAD — the branch:create
            // op needs a sha, so it is resolved via the default branch first.
            string? headSha = await ResolveHeadShaAsync(unitOfWork, scope, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(headSha))
            {
                return (true, false, $"Could not resolve the HEAD of '{unitOfWork}' to cut {newLine}.");
            }

            PluginResult cut = await _plugins.ExecuteAsync("github", new PluginRequest
            {
                Operation = PluginOperation.Execute,
                OperationString = "branch:create",
                Parameters = JsonSerializer.SerializeToDocument(
                    new { unit_of_work = unitOfWork, branch = newLine, from_ref = headSha }),
                Context = scope,
            }, ct).ConfigureAwait(false);

            if (!cut.Success)
            {
                _logger.LogWarning(
                    "Cut of branch {Branch} for {WorkUnit}@{Sha} failed: {Error} (line exists; create the branch manually or retry)",
                    newLine, workUnitId, headSha, cut.Error);
                // Here the first flag stays true because the line was recorded; the second flag is
                // true only when the branch really exists.
                return (true, false, $"line {newLine} cut, but creating the branch failed: {cut.Error}");
            }

            _logger.LogInformation("Major bump: cut branch {Branch} for {WorkUnit} at {Sha}", newLine, workUnitId, headSha);
            return (true, true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "Branch cut for {WorkUnit} {Branch} threw (line stays created; create the branch manually or retry)",
                workUnitId, newLine);
            return (true, false, ex.Message);
        }
    }

    private async Task<string?> ResolveHeadShaAsync(string unitOfWork, ScopeContext scope, CancellationToken ct)
    {
        int slash = unitOfWork.IndexOf('/', StringComparison.Ordinal);
        // "owner/name" is split at the first slash. With no slash, owner is empty and the whole
        // string is used as the name.
        string owner = slash > 0 ? unitOfWork[..slash] : string.Empty;
        string name = slash > 0 ? unitOfWork[(slash + 1)..] : unitOfWork;

        JsonElement repo = await ExecGitHubReadAsync("repo:read", new { owner, name }, scope, ct).ConfigureAwait(false);
        // A missing or null default_branch yields null. The caller reports this as an unresolved
        // HEAD, not as an exception.
        string defaultBranch = repo.TryGetProperty("default_branch", out JsonElement db) ? db.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(defaultBranch))
        {
            return null;
        }

        // The ref lookup is for "heads/{default branch}"; the commit sha is read from object.sha
        // in the response.
        JsonElement refObj = await ExecGitHubReadAsync("git:ref_get", new { unit_of_work = unitOfWork, @ref = "heads/" + defaultBranch }, scope, ct).ConfigureAwait(false);
        return refObj.TryGetProperty("object", out JsonElement obj) && obj.TryGetProperty("sha", out JsonElement sha)
            ? sha.GetString() : null;
    }

    private async Task<JsonElement> ExecGitHubReadAsync(
        string op, object parameters, ScopeContext scope, CancellationToken ct)
    {
        PluginResult r = await _plugins.ExecuteAsync("github", new PluginRequest
        {
            Operation = PluginOperation.Execute,
            OperationString = op,
            Parameters = JsonSerializer.SerializeToDocument(parameters),
            Context = scope,
        }, ct).ConfigureAwait(false);
        if (!r.Success || r.Item is null)
        {
            throw new InvalidOperationException($"GitHub {op} failed while resolving the major-bump branch base: {r.Error ?? "no response"}");
        }

        // Clone detaches the element from the plugin's JsonDocument, so it stays usable once that
        // document is released.
        return r.Item.RootElement.Clone();
    }
}
