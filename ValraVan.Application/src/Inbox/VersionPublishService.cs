using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Inbox;

/// <summary>
/// E-Version-5: default <see cref="IVersionPublishService"/>.
///
/// <para><b>Ledger state always commits first.</b> The finalized version and
/// its tag are persisted before the outward call runs, so a slow or failing
/// VCS/tracker cannot undo the decision. A failed
/// outward action leaves the ledger finalized and is reported on the
/// result for retry.</para>
///
/// <para><b>Per-source publish targets (v1 — code, not
/// configuration).</b> The GitOps plugins are operation-dispatched, not
/// action-named, so distributing a version means invoking a concrete
/// operation on the plugin that owns the source of the work.<br/>
/// The mapping below is deliberate documentation: an unmapped source
/// finalizes the version and skips the outward distribution with a reason
/// on the result.</para>
///
/// <para><b>Version-scheme aware.</b> The scheme clause is a <i>resolved
/// decision</i> (E-Version-8): <see cref="IVersionSchemeResolver"/> resolves
/// the scheme for the work unit, so a work unit can be calendar-based while
/// others stay semantic. The resolved scheme's <c>IVersionScheme.IsCalendar</c>
/// drives the decision. An unresolvable scheme fails safe to semantic.</para>
/// </summary>
public sealed class VersionPublishService : IVersionPublishService
{
    // E-Version-10: "inbox-resolved" is the universal default (behaviour
    // preserved for every existing tenant); "none" releases without a changelog.
    private const string DefaultChangelogSource = "inbox-resolved";
    /// <summary>
    /// Compared case-insensitively against the policy's ChangelogSource. A match makes
    /// ResolveChangelogServiceAsync return null, so the release body is the notes alone.
    /// </summary>
    private const string NoneChangelogSource = "none";

    private readonly IVersionLedgerRepository _ledgers;
    private readonly IPluginRegistry _plugins;
    // E-Version-10: the default changelog service (the sole registered one
    // under DI). Kept for backward compatibility with direct construction;
    // the policy-driven dispatch lives in _changelogs.
    private readonly IVersionChangelogService? _changelog;
    private readonly ILogger<VersionPublishService> _logger;
    // E-Version-9: resolve the versioning policy per (tenant, work unit).
    private readonly IVersioningPolicyConfigLoader? _policy;
    // E-Version-10: changelog services keyed by Source, consulted per
    // policy.ChangelogSource at release time.
    private readonly Dictionary<string, IVersionChangelogService> _changelogs;
    // E-Version-5: must match the scheme MajorBumpService/RecordWorkItem use,
    // or the calendar keep-last-season rule mixes two schemes on one line.
    // E-Version-8: the configured scheme the services must share — resolved
    // through IVersionSchemeResolver.
    private readonly IVersionSchemeResolver? _schemeResolver;

    public VersionPublishService(
        IVersionLedgerRepository ledgers,
        IPluginRegistry plugins,
        ILogger<VersionPublishService> logger,
        IVersionChangelogService? changelog = null,
        IVersioningPolicyConfigLoader? policy = null,
        IEnumerable<IVersionChangelogService>? changelogs = null,
        IVersionSchemeResolver? schemeResolver = null)
    {
        _ledgers = ledgers;
        _plugins = plugins;
        _changelog = changelog;
        _logger = logger;
        _policy = policy;
        // A duplicate Source throws here, so a bad registration fails at construction rather than
        // at the first release.
        _changelogs = BuildChangelogMap(changelogs);
        _schemeResolver = schemeResolver;
    }

    /// <summary>
    /// Validate-and-build the changelog-service registry once. Sources are
    /// matched case-insensitively (the policy value is free text); a duplicate
    /// Source is a deployment misconfiguration and fails fast at construction.
    /// </summary>
    private static Dictionary<string, IVersionChangelogService> BuildChangelogMap(
        IEnumerable<IVersionChangelogService>? changelogs)
    {
        var map = new Dictionary<string, IVersionChangelogService>(StringComparer.OrdinalIgnoreCase);
        // A null sequence yields an empty map, which sends ResolveChangelogServiceAsync down the
        // single-service path.
        foreach (var service in changelogs ?? Array.Empty<IVersionChangelogService>())
        {
            if (!map.TryAdd(service.Source, service))
            {
                throw new InvalidOperationException(
                    $"Duplicate changelog service Source '{service.Source}' — sources must be unique.");
            }
        }
        return map;
    }

    public async Task<VersionFinalizeResult> PublishAsync(
        string tenantId,
        string workUnitId,
        string notes,
        ScopeContext scope,
        string line = "main",
        CancellationToken ct = default)
    {
        // A missing ledger throws before anything is resolved or saved.
        var ledger = await _ledgers.GetByWorkUnitAsync(tenantId, workUnitId, line, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"No version ledger exists for '{workUnitId}' line '{line}'.");

        // Changelog window start — captured BEFORE Publish mutates LastFinalizedAtUtc.
        var changelogWindowStart = ledger.LastFinalizedAtUtc;

        // Example: "github:owner/repo" splits into ("github", "owner/repo"). The source match
        // below is ordinal, so "GitHub:owner/repo" gets no anchor.
        var (source, unitOfWork) = SplitWorkUnit(workUnitId);

        // The release anchor: the commit the tag and the release point at
        // (E-Version-5 D16), resolved for GitHub work units only — other
        // sources have no git commit to anchor.
        string? anchorSha = null;
        // Anchor resolution throws on any failure, and it runs before Publish and SaveAsync. A
        // failed lookup therefore aborts the publish with the ledger unchanged. Other sources, and
        // publishes that do not close the cycle, pass a null anchor.
        if (ledger.PublishClosesCycle && source == "github")
        {
            anchorSha = await ResolveAnchorShaAsync(unitOfWork, ledger, scope, ct).ConfigureAwait(false);
        }

        // E-Version-8: resolve this work unit's effective scheme. A calendar
        // scheme formats the version core itself; anything else (or no
        // resolver) publishes with the ledger's semantic numbering.
        var resolvedScheme = _schemeResolver is not null
            ? await _schemeResolver.ResolveAsync(tenantId, workUnitId, ct).ConfigureAwait(false)
            : null;
        // A null resolved scheme is treated like a non-calendar one and takes the ledger's
        // semantic numbering.
        var version = resolvedScheme is not null && resolvedScheme.IsCalendar
            ? ledger.Publish(resolvedScheme.FormatCore(ledger, DateTimeOffset.UtcNow), notes, anchorSha)
            : ledger.Publish(notes, anchorSha);
        // Saved before the body is composed and the outward push runs. Any failure after this
        // point is reported on the result and never rolls the version back.
        await _ledgers.SaveAsync(ledger, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Published {Version} on {WorkUnit} (tenant {TenantId})",
            version, workUnitId, tenantId);

        // E-Version-10: compose the release body from the actual delta. The
        // service is chosen by the tenant's policy ChangelogSource (D23), or
        // "none". Best-effort: any service failure or "none" releases with
        // the UI's notes unchanged.
        var body = await ComposeBodyAsync(
            tenantId, workUnitId, changelogWindowStart, notes, scope, ct).ConfigureAwait(false);

        // Ledger state is committed — now the best-effort outward action.
        var (outwardAttempted, outwardClean, outwardMessage) =
            await PushOutwardAsync(workUnitId, version, body, scope, anchorSha, ct).ConfigureAwait(false);

        return new VersionFinalizeResult(workUnitId, version, outwardAttempted, outwardClean, outwardMessage);
    }

    /// <summary>Splits the ledger's work-unit contract into source + unit-of-work.</summary>
    private static (string source, string unitOfWork) SplitWorkUnit(string workUnitId)
    {
        // Example: "jira:ABC-12" gives ("jira", "ABC-12"). A separator at index 0 (":x") or at the
        // end ("github:") gives an empty source and the whole id as the unit of work.
        var separator = workUnitId.IndexOf(':', StringComparison.Ordinal);
        return separator > 0 && separator < workUnitId.Length - 1
            ? (workUnitId[..separator], workUnitId[(separator + 1)..])
            : (string.Empty, workUnitId);
    }

    /// <summary>
    /// Resolves the release anchor: the HEAD commit a release-closing
    /// publish points at — the repo's default branch for the default
    /// line, the line's bound branch otherwise (E-Version-5 D16).
    /// </summary>
    private async Task<string?> ResolveAnchorShaAsync(
        string unitOfWork,
        VersionLedger ledger,
        ScopeContext scope,
        CancellationToken ct)
    {
        // Raised as an exception, unlike a failure in the outward push. This stops the publish
        // before the ledger is touched.
        if (!_plugins.HasPlugin("github"))
        {
            throw new InvalidOperationException(
                "GitHub plugin is not loaded — cannot resolve the release anchor commit.");
        }

        string branch;
        // Only the literal line "main" reads the repository's default branch; every other line
        // needs a BoundBranch.
        if (ledger.Line == "main")
        {
            // The repo's default branch is carried in repo:read's own payload.
            var repoSlash = unitOfWork.IndexOf('/', StringComparison.Ordinal);
            // Example: "owner/repo" gives owner "owner" and name "repo". With no slash, owner is
            // empty and name is the whole unit of work.
            var owner = repoSlash > 0 ? unitOfWork[..repoSlash] : string.Empty;
            var name = repoSlash > 0 ? unitOfWork[(repoSlash + 1)..] : unitOfWork;
            var info = await ExecGitHubReadAsync(
                    "repo:read", new { owner, name }, scope, ct).ConfigureAwait(false);
            // A missing or null default_branch collapses to an empty string and is refused below.
            branch = info.TryGetProperty("default_branch", out var eb) ? eb.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(branch))
            {
                throw new InvalidOperationException(
                    $"Could not resolve the default branch of '{unitOfWork}' for the release anchor.");
            }
        }
        else
        {
            branch = ledger.BoundBranch
                ?? throw new InvalidOperationException(
                    $"Line '{ledger.Line}' has no bound branch to anchor the release at.");
        }

        var refRead = await ExecGitHubReadAsync(
                "git:ref_get", new { repository = unitOfWork, @ref = $"heads/{branch}" }, scope, ct)
            .ConfigureAwait(false);
        var sha = refRead.TryGetProperty("object", out var obj) && obj.TryGetProperty("sha", out var s)
            ? s.GetString()
            : null;
        if (string.IsNullOrEmpty(sha))
        {
            throw new InvalidOperationException(
                $"Could not resolve the HEAD commit of '{branch}' in '{unitOfWork}' for the release anchor.");
        }

        return sha;
    }

    /// <summary>
    /// GitHub read for the release anchor.
    /// Cloned so the result outlives the plugin-response document.
    /// </summary>
    private async Task<JsonElement> ExecGitHubReadAsync(
        string op, object parameters, ScopeContext scope, CancellationToken ct)
    {
        var result = await _plugins.ExecuteAsync(
            "github",
            new PluginRequest
            {
                Operation = PluginOperation.CustomAction,
                OperationString = op,
                Parameters = JsonSerializer.SerializeToDocument(parameters),
                Context = scope
            },
            ct).ConfigureAwait(false);

        // A success flag with no payload counts as a failure, since the caller needs a document to
        // read.
        if (!result.Success || result.Item is null)
        {
            throw new InvalidOperationException(
                $"GitHub {op} failed while resolving the release anchor: {result.Error ?? "no response"}");
        }

        return result.Item.RootElement.Clone();
    }

    /// <summary>
    /// E-Version-10: produce the release body from the configured changelog
    /// service (D23 — chosen per tenant by the policy's
    /// <c>ChangelogSource</c>). Best effort: any failure or
    /// nothing-to-say returns the UI notes unchanged (a release is never blocked
    /// by notes), and a configured source whose service is not registered falls
    /// back to the default service with a logged reason (skip-gracefully).
    /// </summary>
    private async Task<string?> ComposeBodyAsync(
        string tenantId,
        string workUnitId,
        DateTime? sinceUtc,
        string? notes,
        ScopeContext scope,
        CancellationToken ct)
    {
        var service = await ResolveChangelogServiceAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        if (service is null)
        {
            // "none" policy or no service registered — release notes-only.
            return notes;
        }

        try
        {
            var derived = await service
                .DeriveAsync(workUnitId, sinceUtc, scope, ct)
                .ConfigureAwait(false);
            // Whitespace-only output counts as nothing to say and leaves the notes unchanged.
            if (string.IsNullOrWhiteSpace(derived))
            {
                return notes;
            }

            // Example: notes "Hotfix" and derived "- item" give "Hotfix\n\n- item". Null or blank
            // notes give the derived text alone.
            return string.IsNullOrWhiteSpace(notes)
                ? derived
                : notes + "\n\n" + derived;
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException, so a cancelled derivation still
            // releases with the notes.
            _logger.LogWarning(
                ex,
                "Changelog derivation failed for {WorkUnit} — releasing with notes only",
                workUnitId);
            return notes;
        }
    }

    /// <summary>
    /// D23: pick the changelog service per <c>policy.ChangelogSource</c>.
    /// Returns <c>null</c> for "none" (no changelog). A configured source with
    /// no registered service falls back to the universal default with a logged
    /// reason. When no registry/policy is wired (legacy construction), keeps
    /// the single default service.
    /// </summary>
    private async Task<IVersionChangelogService?> ResolveChangelogServiceAsync(
        string tenantId,
        string workUnitId,
        CancellationToken ct)
    {
        // If either piece is missing, the policy is skipped entirely. A "none" policy therefore
        // takes effect only when both the loader and a non-empty registry are present.
        if (_policy is null || _changelogs.Count == 0)
        {
            return _changelog; // legacy single-service path (no registry wired)
        }

        var policy = await _policy.GetAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        if (string.Equals(policy.ChangelogSource, NoneChangelogSource, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The lookup goes through the map's case-insensitive comparer, so "Inbox-Resolved" finds
        // "inbox-resolved".
        if (_changelogs.TryGetValue(policy.ChangelogSource, out var configured))
        {
            return configured;
        }

        _logger.LogWarning(
            "Changelog source '{Source}' for {WorkUnit} has no registered service; " +
            "falling back to '{Default}'",
            policy.ChangelogSource,
            workUnitId,
            DefaultChangelogSource);

        // If the default source itself is unregistered, the injected single service is used. That
        // service may be null, which yields notes only.
        return _changelogs.TryGetValue(DefaultChangelogSource, out var fallback)
            ? fallback
            : _changelog;
    }

    public async Task<VersionFinalizeResult> RetryOutwardAsync(
        string tenantId,
        string workUnitId,
        string notes,
        ScopeContext scope,
        string line = "main",
        CancellationToken ct = default)
    {
        var ledger = await _ledgers.GetByWorkUnitAsync(tenantId, workUnitId, line, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"No version ledger exists for '{workUnitId}' line '{line}'.");

        // "0.0.0" is treated as never released, so there is no version to re-push.
        if (ledger.LastFinalized == "0.0.0")
        {
            throw new InvalidOperationException(
                $"'{workUnitId}' has no release version yet — nothing to re-push.");
        }

        // Retry re-pushes the last finalized version; the recorded anchor
        // keeps the re-attempted release pointed at the same commit (D16).
        var (attempted, clean, message) = await PushOutwardAsync(
                workUnitId, ledger.LastFinalized, notes, scope,
                ledger.LastReleaseAnchorSha, ct)
            .ConfigureAwait(false);

        return new VersionFinalizeResult(workUnitId, ledger.LastFinalized, attempted, clean, message);
    }

    /// <summary>
    /// Resolves the work unit's source and invokes the matching plugin
    /// operation. Best-effort: never throws back into the caller — a
    /// failure is reported as non-clean instead.
    /// </summary>
    private async Task<(bool attempted, bool clean, string? message)> PushOutwardAsync(
        string workUnitId,
        string version,
        string? body,
        ScopeContext scope,
        string? anchorSha,
        CancellationToken ct)
    {
        var separator = workUnitId.IndexOf(':', StringComparison.Ordinal);
        // Uses the same split rule as SplitWorkUnit. An id without a usable prefix returns
        // attempted=false instead of throwing.
        if (separator <= 0 || separator == workUnitId.Length - 1)
        {
            return (false, false, $"Work unit id '{workUnitId}' has no source prefix — no outward action.");
        }

        var source = workUnitId[..separator];
        var unitOfWork = workUnitId[(separator + 1)..];

        // Sources are matched ordinally and case-sensitively. Anything unmapped falls to the
        // default arm and is skipped with a reason.
        var outward = source switch
        {
            // One release per source: a release is an artifact on the
            // repository (D8). E-Version-5 D5: prereleases are
            // derived from the version string (pre-release separator).
            "github" => ("release:create", (object)new
            {
                // Example: version "2.0.0-beta.1" becomes tag "v2.0.0-beta.1" with prerelease
                // true, while "2.0.0" gives prerelease false. A null anchor is sent as a null ref.
                repository = unitOfWork,
                tag = "v" + version,
                body = body ?? string.Empty,
                prerelease = version.Contains('-', StringComparison.Ordinal),
                @ref = anchorSha
            }),

            // Jira: resolve the issue's fix version with today's release date.
            "jira" => ("issue:version_resolve", (object)new
            {
                issue_id = unitOfWork,
                version = version,
                details = body,
                release_date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            }),

            _ => ((string?)null, (object?)null)
        };

        if (outward.Item1 is null)
        {
            return (false, false, $"No outward release action defined for source '{source}'.");
        }

        // A plugin that is not loaded refuses before dispatch (E-Version-5).
        if (!_plugins.HasPlugin(source))
        {
            return (false, false, $"Plugin '{source}' is not loaded — outward action skipped.");
        }

        try
        {
            // The catch below also takes cancellation, so this method returns a non-clean result
            // rather than throwing even when ct fires.
            var result = await _plugins.ExecuteAsync(
                source,
                new PluginRequest
                {
                    Operation = PluginOperation.CustomAction,
                    OperationString = outward.Item1,
                    Parameters = JsonSerializer.SerializeToDocument(outward.Item2),
                    Context = scope
                },
                ct).ConfigureAwait(false);

            if (!result.Success)
            {
                _logger.LogWarning(
                    "Outward {Op} for {WorkUnit} v{Version} failed: {Error} (ledger stays finalized; retry available)",
                    outward.Item1, workUnitId, version, result.Error);
                // attempted=true with clean=false is the case RetryOutwardAsync re-pushes. A null
                // Error gets a generic message.
                return (true, false, result.Error ?? "plugin reported failure");
            }

            _logger.LogInformation(
                "Outward {Op} for {WorkUnit} v{Version} succeeded",
                outward.Item1, workUnitId, version);
            return (true, true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Outward {Op} for {WorkUnit} v{Version} threw (ledger stays finalized; retry available)",
                outward.Item1, workUnitId, version);
            return (true, false, ex.Message);
        }
    }
}
