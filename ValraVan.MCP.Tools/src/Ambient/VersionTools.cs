/*
 * Exposes seven MCP tools over the version ledger and versioning policy of a unit of work: project
 * detection, status, publish, line spawning, major bump, and reading and writing the policy
 * profile. Every method follows the same path: it copies its arguments into a request record,
 * awaits one injected handler with the MCP request's CancellationToken and returns
 * SemanticToolResponse.FromResult of the result. When a client omits them, this layer supplies
 * defaults such as line 'main', ref 'main', stage 'alpha' and versionScheme 'semver'. Stage names,
 * line names and policy values are not checked here. The handlers, assigned once in the
 * constructor, are the only state.
 */
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

[Authorize]
[McpServerToolType]
public sealed class VersionTools
{
    private readonly IVersionStatusCommandHandler _statusHandler;
    private readonly IVersionPublishCommandHandler _publishHandler;
    private readonly IVersionSpawnCommandHandler _spawnHandler;
    private readonly IVersionMajorBumpCommandHandler _majorBumpHandler;
    /// <summary>
    /// Detection is the one tool here that, by its description, reads a repository's manifests
    /// instead of the version ledger.
    /// </summary>
    private readonly IProjectDetectCommandHandler _detectHandler;
    private readonly IVersionPolicyGetCommandHandler _policyGetHandler;
    private readonly IVersionPolicySetCommandHandler _policySetHandler;

    public VersionTools(
        IVersionStatusCommandHandler statusHandler,
        IVersionPublishCommandHandler publishHandler,
        IVersionSpawnCommandHandler spawnHandler,
        IVersionMajorBumpCommandHandler majorBumpHandler,
        IProjectDetectCommandHandler detectHandler,
        IVersionPolicyGetCommandHandler policyGetHandler,
        IVersionPolicySetCommandHandler policySetHandler)
    {
        // These assignments carry no null checks, unlike RaftTools' constructor, so a missing
        // handler would surface as an exception only inside the tool that uses it.
        _statusHandler = statusHandler;
        _publishHandler = publishHandler;
        _spawnHandler = spawnHandler;
        _majorBumpHandler = majorBumpHandler;
        _detectHandler = detectHandler;
        _policyGetHandler = policyGetHandler;
        _policySetHandler = policySetHandler;
    }

    /// <summary>
    /// ReadOnly = true is only a hint to clients; this method forwards the request and does nothing
    /// itself to keep the ledger untouched.
    /// </summary>
    [McpServerTool(Title = "ProjectsDetect", ReadOnly = true)]
    [Description("Detect the projects in a repo and read each one's declared version. workUnit is a GitHub unit, e.g. 'github:owner/repo'. ref is a branch/ref/SHA (default 'main'). Returns each detected project: id, root (directory), language (dotnet/node/python/rust/java/go/none), manifestPath, and declaredVersion (null for tag-only ecosystems like Go, or when the manifest has no version). A repo with no recognized manifest returns a single repo-root project with language 'none'. Read-only — does not touch the version ledger.")]
    public async Task<string> ProjectsDetect(string workUnit, string @ref = "main", CancellationToken ct = default)
    {
        // The parameter is written @ref because ref is a C# keyword; reflection reports its name
        // as 'ref', so that is the argument name clients send, and an omitted ref arrives as
        // 'main'.
        var r = await _detectHandler.HandleAsync(new ProjectDetectRequest(workUnit, @ref), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "VersionStatus", ReadOnly = true)]
    [Description("Read the version ledger of a unit of work. workUnit is the '{source}:{unitOfWork}' composite, e.g. 'github:owner/repo' or 'jira:PROJ'. Returns workingVersion (what the next publish tags at the current stage — X.Y.Z-stage.N below release, or the clean X.Y.Z at the release stage), coreVersion (the clean X.Y.Z this cycle is maturing toward), lastRelease, stage (alpha/beta/rc/release; null when isStageless), isStageless (true for the default main + project lines — they have no pre-release walk and always tag the clean X.Y.Z; only an explicit major bump creates a staged major/vN line) and the pending bump counts accumulated from inbox activity (pushes → patch, merged PRs → minor, per version rules). exists=false means no bump-triggering activity has reached this unit of work yet.")]
    public async Task<string> VersionStatus(string workUnit, string line = "main", CancellationToken ct = default)
    {
        // line defaults to 'main', so a client that never names a line always reads the main line,
        // and other lines, such as one created by VersionSpawnLine, must be named explicitly.
        var r = await _statusHandler.HandleAsync(new VersionStatusRequest(workUnit, line), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "VersionPublish", ReadOnly = false)]
    [Description("Publish (tag) the working version of a unit of work — one act for every stage, like pushing a git tag. The ledger's stage decides the outcome: below the RELEASE stage it tags a pre-release (X.Y.Z-{stage}.N, e.g. 1.4.0-beta.2), advances the counter, and does NOT reset — the version keeps maturing; publish again for the next checkpoint, or advance the stage (alpha→beta→rc→release). At the RELEASE stage it tags the clean X.Y.Z, bakes it, clears pending and resets for the next cycle. Local truth commits FIRST; the outward tag (GitHub release / Jira version) is a retryable side-effect (outwardSucceeded false ⇒ the version IS recorded; call again with retryOutwardOnly=true to re-push the last release tag). notes become the release notes. Refused when nothing is pending.")]
    public async Task<string> VersionPublish(string workUnit, string line = "main", string? notes = null, bool retryOutwardOnly = false, CancellationToken ct = default)
    {
        // notes may be null and retryOutwardOnly defaults to false; both are forwarded untouched,
        // so the handler decides from this flag whether to do a full publish or re-push only the
        // outward tag.
        var r = await _publishHandler.HandleAsync(new VersionPublishRequest(workUnit, line, notes, retryOutwardOnly), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "VersionSpawnLine", ReadOnly = false)]
    [Description("Spawn a parallel version LINE off an existing one (slice 4b). A line is an independent SemVer track within the same unit of work — e.g. after main ships 1.0.0, spawn newLine='1.x' fromLine='main' boundBranch='release/1.0' to run a maintenance line: it starts seeded at 1.0.0 and you drive it independently (version_bump/version_publish with line='1.x' → 1.0.1, 1.0.2 …) while main advances toward 2.0. boundBranch records the branch it tracks. Refused if newLine already exists.")]
    public async Task<string> VersionSpawnLine(string workUnit, string fromLine, string newLine, string? boundBranch = null, CancellationToken ct = default)
    {
        // fromLine and newLine are required strings with no defaults, and boundBranch stays null
        // when omitted. In the description's example, spawning '1.x' from 'main' after 1.0.0 ships
        // seeds the new line at 1.0.0, so its later publishes tag 1.0.1, then 1.0.2.
        var r = await _spawnHandler.HandleAsync(new VersionSpawnRequest(workUnit, fromLine, newLine, boundBranch), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "VersionMajorBump", ReadOnly = false)]
    [Description("Cut a NEW major version line — the ONLY graduation in the SemVer model. Publishing a release no longer graduates anything (stages are pure maturity and a release leaves the line at the release stage). This is the deliberate, separate act: from fromLine (default 'main') it derives the next major N+1 from that line's last release and creates a new line 'major/v{N+1}' born at the alpha stage, seeded 0.0.0 — and cuts a git branch 'major/v{N+1}' at the source repo's current HEAD. The SOURCE LINE IS UNTOUCHED (resets nothing, keeps its stage/pending). Local truth (the new line) commits first; the git branch is a separately-reported, retryable side-effect (outwardSucceeded false ⇒ the line IS created). The new line is STAGED and starts at 'stage' (alpha/beta/rc/release, default alpha — graduation opens a fresh pre-release walk). Refused if 'major/v{N+1}' already exists or 'stage' is invalid.")]
    public async Task<string> VersionMajorBump(string workUnit, string fromLine = "main", string? reason = null, string stage = "alpha", CancellationToken ct = default)
    {
        // stage is a plain string defaulting to 'alpha', and an invalid stage such as 'gamma' is
        // forwarded as is. Worked from the description: if fromLine's last release is 2.3.0, N is
        // 2 and the new line is 'major/v3'.
        var r = await _majorBumpHandler.HandleAsync(new VersionMajorBumpRequest(workUnit, fromLine, reason, stage), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "VersionPolicyGet", ReadOnly = true)]
    [Description(
        "Read the versioning BEHAVIORAL PROFILE for a unit of work — the per-(tenant, work-unit) knobs that decide HOW versions are driven (NOT a version number; use version_status for that). " +
        "workUnit is the '{source}:{unitOfWork}' composite (e.g. 'github:owner/repo'); omit it (or pass blank) to read the tenant-wide default profile applied to every unit of work without its own row. " +
        "Returns isStored (false ⇒ the all-defaults profile, no row persisted yet) plus each axis: bumpSignalMode (inbox-event | conventional-commits), defaultStageless, graduationTopology (major-branch | trunk | tag-only), changelogSource (inbox-resolved | conventional-commits | none), maintenanceAccepts (patch-only | any), versionScheme (semver | calver — semver tags X.Y.Z, calver tags YYYY.M.MICRO). " +
        "Read-only. NOTE: a /mcp reconnect is required for new fields to appear in the manifest.")]
    public async Task<string> VersionPolicyGet(string? workUnit = null, CancellationToken ct = default)
    {
        // workUnit defaults to null, and a null or blank value is forwarded unchanged; per the
        // description, that selects the tenant-wide default profile.
        var r = await _policyGetHandler.HandleAsync(new VersionPolicyGetRequest(workUnit), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    /// <summary>
    /// ReadOnly = false even though, per the description, this tool writes only the policy store
    /// and changes no version.
    /// </summary>
    [McpServerTool(Title = "VersionPolicySet", ReadOnly = false)]
    [Description(
        "Upsert the versioning BEHAVIORAL PROFILE for a unit of work (manages the policy store; does NOT itself change any version). " +
        "workUnit is the '{source}:{unitOfWork}' composite; omit it (or pass blank) to set the tenant-wide default profile. " +
        "Sets the four operator-settable axes; each is validated against its allowed set and an unknown value is REFUSED (invalid_versioning_policy) — " +
        "allowed: bumpSignalMode {inbox-event, conventional-commits}; graduationTopology {major-branch, trunk, tag-only}; changelogSource {inbox-resolved, conventional-commits, none}; versionScheme {semver, calver} (semver = X.Y.Z; calver = YYYY.M.MICRO, calendar-based and stageless — major_bump is refused on a calver line). " +
        "(The profile's maintenanceAccepts / defaultStageless fields are RESERVED — no consumer enforces them yet, so they are not settable here and keep their defaults; version_policy_get still reports them.) " +
        "Returns the stored profile. NOTE: a /mcp reconnect is required for the new versionScheme parameter to appear in the manifest.")]
    public async Task<string> VersionPolicySet(string bumpSignalMode, string graduationTopology, string changelogSource, string versionScheme = "semver", string? workUnit = null, CancellationToken ct = default)
    {
        // The request takes workUnit first although the method signature puts it last, and its
        // last two arguments are fixed to 'patch-only' and true, so no client input reaches them;
        // the description calls maintenanceAccepts and defaultStageless reserved and not settable.
        // versionScheme falls back to 'semver' when omitted, and the three required axis strings
        // are not validated here.
        var r = await _policySetHandler.HandleAsync(new VersionPolicySetRequest(workUnit, bumpSignalMode, graduationTopology, changelogSource, versionScheme, "patch-only", true), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

}
