using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server <see cref="IUiVersionService"/> bridging the version surface
/// to the application/domain semantics with an interactive scope (a human
/// acting IS the authoritative outward direction, so the calls carry
/// <c>system</c> direction).
/// </summary>
/// <remarks>
/// <para>
/// <b>Line-keyed.</b> Every mutation addresses a <c>(work-unit, line)</c>
/// pair, so a two-line work-unit (a major bump) acts on the line being worked
/// rather than the default line.
/// </para>
/// <para>
/// <b>CO abstraction integrity.</b> This is a PURE translation layer: it
/// resolves a mutation's line, forwards the exact call down to the
/// application services, and maps the result back for the UI/MCP wire. It
/// carries no business rule of its own.
/// </para>
/// </remarks>
public sealed class ServerVersionService : IUiVersionService
{
    private readonly IVersionLedgerRepository _ledgers;
    private readonly IVersionPublishService _publish;
    private readonly IMajorBumpService _majorBump;
    private readonly IVersionChangelogService _changelog;
    private readonly IIdentityContext _identity;
    private readonly ValraVan.Application.Abstractions.Versioning.IVersioningPolicyConfigLoader? _policy;

    public ServerVersionService(
        IVersionLedgerRepository ledgers,
        IVersionPublishService publish,
        IMajorBumpService majorBump,
        IVersionChangelogService changelog,
        IIdentityContext identity,
        ValraVan.Application.Abstractions.Versioning.IVersioningPolicyConfigLoader? policy = null)
    {
        _ledgers = ledgers;
        _publish = publish;
        _majorBump = majorBump;
        _changelog = changelog;
        _identity = identity;
        _policy = policy;
    }

    /// <summary>
    /// Whitespace-only tenant ids are rejected here too, unlike the policy service, which only
    /// checks for null or empty. Every public method calls this, so an unauthenticated caller gets
    /// an exception rather than an empty result.
    /// </summary>
    private string RequireTenant() =>
        string.IsNullOrWhiteSpace(_identity.TenantId)
            ? throw new InvalidOperationException("Authenticated tenant required.")
            : _identity.TenantId;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<UiVersionLedger>> ListAsync(CancellationToken ct = default)
    {
        // The list covers every line of every unit for the tenant, with one UI row per ledger.
        var ledgers = await _ledgers.ListByTenantAsync(this.RequireTenant(), ct);
        return ledgers.Select(Map).ToList();
    }

    /// <inheritdoc/>
    public async Task<string> PreviewChangelogAsync(string workUnitId, string? line, CancellationToken ct = default)
    {
        // An explicit line (a two-line unit's in-progress line) selects THAT
        // line's baseline rather than the default-line ledger — a missing ledger
        // yields the "first release" baseline derive, exactly as for any line.
        var ledger = await this._ledgers.GetByWorkUnitAsync(this.RequireTenant(), workUnitId, line, ct);
        // A null LastFinalizedAtUtc, from a missing ledger or a never-finalized line, is passed
        // through as-is to the changelog derive.
        return await this._changelog.DeriveAsync(
            workUnitId, ledger?.LastFinalizedAtUtc, this._identity.ToInteractiveScope("system"), ct);
    }

    /// <inheritdoc/>
    public async Task<UiVersionFinalizeResult> PublishAsync(
        string workUnitId, string? line, string? notes, CancellationToken ct = default)
    {
        // The scope carries "system" direction because an interactive human publish is treated as
        // the authoritative outward direction. The line is passed so a two-line unit publishes the
        // addressed line.
        var result = await this._publish.PublishAsync(
            this.RequireTenant(), workUnitId, notes, this._identity.ToInteractiveScope("system"), line, ct);
        return new UiVersionFinalizeResult(
            result.WorkUnitId, result.Version, result.OutwardAttempted, result.OutwardSucceeded, result.OutwardDetail);
    }

    /// <inheritdoc/>
    public async Task<UiVersionFinalizeResult> RetryOutwardAsync(
        string workUnitId, string? line, CancellationToken ct = default)
    {
        // Tenant read resolved from identity inside the method — the UI doesn't
        // know it; the line addresses the exact ledger.
        var result = await this._publish.RetryOutwardAsync(
            this.RequireTenant(), workUnitId, null, this._identity.ToInteractiveScope("system"), line, ct);
        return new UiVersionFinalizeResult(
            result.WorkUnitId, result.Version, result.OutwardAttempted, result.OutwardSucceeded, result.OutwardDetail);
    }

    /// <inheritdoc/>
    public async Task AdvanceStageAsync(string workUnitId, string line, string toStage, CancellationToken ct = default)
    {
        // Explicit promotion of the BOUND line: transition its stage and
        // persist. ChangeStage guards the transition + emits the chain event.
        var ledger = await this.LoadLineAsync(workUnitId, line, ct);
        // The stage change happens in memory and only takes effect through the following
        // SaveAsync. If ChangeStage throws, nothing is saved.
        ledger.ChangeStage(toStage);
        await this._ledgers.SaveAsync(ledger, ct);
    }

    /// <inheritdoc/>
    public async Task SpawnLineAsync(
        string workUnitId, string fromLine, string newLine, string boundBranch, CancellationToken ct = default)
    {
        // Operator-chosen spawn: begin a new line off the parent's
        // finalized baseline. The operator names the new line and its branch.
        var tenant = this.RequireTenant();
        // The parent line must already exist. LoadLineAsync throws otherwise, before any duplicate
        // check or policy lookup runs.
        var parent = await this.LoadLineAsync(workUnitId, fromLine, ct);
        // The new line name must be unused for this unit. Checking before Create keeps a spawn
        // from overwriting an existing ledger on save.
        var existing = await this._ledgers.GetByWorkUnitAsync(tenant, workUnitId, newLine, ct);
        if (existing is not null)
        {
            throw new InvalidOperationException(
                $"Line '{newLine}' already exists for '{workUnitId}'.");
        }

        // Resolve the per-unit default_stageless posture; stage-less lines
        // start pinned at "release".
        var stageless = this._policy is not null
            && !(await this._policy.GetAsync(tenant, workUnitId, ct)).DefaultStageless;

        // The spawned ledger starts from the parent's last finalized version and records fromLine
        // as its origin. A blank or whitespace branch is stored as null, and a non-blank one is
        // trimmed.
        var spawned = VersionLedger.Create(
            tenant,
            workUnitId,
            newLine,
            parent.LastFinalized,
            string.IsNullOrWhiteSpace(boundBranch) ? null : boundBranch.Trim(),
            fromLine,
            stageless,
            stageless ? "alpha" : "release");
        await this._ledgers.SaveAsync(spawned, ct);
    }

    /// <inheritdoc/>
    public async Task<UiMajorBumpResult> InitiateMajorBumpAsync(
        string workUnitId, string fromLine, string? reason, string? initialStage, CancellationToken ct = default)
    {
        // The UI supplies the operator-confirmed landing stage (default
        // alpha) so the new line lands on the chosen stage.
        var stage = string.IsNullOrWhiteSpace(initialStage) ? "alpha" : initialStage;
        var result = await this._majorBump.InitiateMajorBumpAsync(
            this.RequireTenant(), workUnitId, fromLine, reason, this._identity.ToInteractiveScope("system"), stage, ct);
        return new UiMajorBumpResult(
            result.WorkUnitId,
            result.FromLine,
            result.NewLine,
            result.NewLineSeed,
            result.OutwardAttempted,
            result.OutwardSucceeded,
            result.OutwardDetail);
    }

    /// <inheritdoc/>
    public async Task StartPreReleaseCycleAsync(string workUnitId, string line, CancellationToken ct = default)
    {
        var ledger = await this.LoadLineAsync(workUnitId, line, ct);
        // The "ui" argument tags this cycle start as coming from the user interface, as opposed to
        // other callers of the ledger.
        ledger.StartNewPreReleaseCycle("ui");
        await this._ledgers.SaveAsync(ledger, ct);
    }

    /// <summary>Loads the ledger for an explicit line, or fails loudly if it doesn't exist.</summary>
    private async Task<VersionLedger> LoadLineAsync(string workUnitId, string line, CancellationToken ct)
    {
        // Unlike PreviewChangelogAsync, a missing ledger here is an error, because the mutations
        // need an existing line to act on.
        var ledger = await this._ledgers.GetByWorkUnitAsync(this.RequireTenant(), workUnitId, line, ct);
        return ledger ?? throw new InvalidOperationException(
            $"No version ledger exists for '{workUnitId}' line '{line}'.");
    }

    private static UiVersionLedger Map(VersionLedger ledger)
    {
        // Decompose a two-line work-unit id ("module:identity") into
        // its segments so the cockpit renders grouped-by-module by construction
        // while staying plugin-agnostic (it never names a ModuleCode). The id is
        // <module>:<identity>; a UnitId (no colon) maps to an empty module.
        var colon = ledger.WorkUnitId.IndexOf(':', StringComparison.Ordinal);
        // Worked example: "core:billing" gives module "core" and identity "billing". A leading
        // colon (index 0) is not treated as a separator, so ":x" keeps an empty module and the
        // whole id as its identity.
        var moduleCode = colon > 0 ? ledger.WorkUnitId[..colon] : string.Empty;
        // A trailing colon leaves no identity segment, so "core:" yields module "core" but falls
        // back to the full id "core:" as its identity rather than an empty string.
        var identity = colon > 0 && colon < ledger.WorkUnitId.Length - 1
            ? ledger.WorkUnitId[(colon + 1)..]
            : ledger.WorkUnitId;

        // The working and core versions are derived from the ledger at mapping time, so each list
        // call reflects the ledger's current pending bumps and stage.
        return new UiVersionLedger(
            ledger.WorkUnitId,
            moduleCode,
            identity,
            ledger.Line,
            ledger.BoundBranch,
            ledger.SpawnedFromLine,
            ledger.DeriveWorkingVersion(),
            ledger.DeriveCoreVersion(),
            ledger.LastFinalized,
            ledger.LastFinalizedAtUtc,
            ledger.Stage,
            ledger.Status,
            ledger.PendingMajor,
            ledger.PendingMinor,
            ledger.PendingPatch,
            ledger.HasPendingBumps,
            ledger.PublishClosesCycle,
            ledger.IsStageless);
    }
}
