/*
 * Serves six versioning commands (status, publish, spawn, major bump, policy get and policy set)
 * by resolving the caller's scope from the current HTTP request and then reading or changing
 * per-tenant version ledgers and versioning policies. Every handler resolves the scope first and
 * returns its failure unchanged, so a request with no scope never reaches validation. Status and
 * spawn read ledgers directly, publish and major bump delegate to services, and the policy
 * commands go through the policy store. Expected refusals are turned into Result failures with
 * fixed error codes rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <inheritdoc cref="IVersionStatusCommandHandler" />
/// <inheritdoc cref="IVersionPublishCommandHandler" />
/// <inheritdoc cref="IVersionSpawnCommandHandler" />
/// <inheritdoc cref="IVersionMajorBumpCommandHandler" />
/// <inheritdoc cref="IVersionPolicyGetCommandHandler" />
/// <inheritdoc cref="IVersionPolicySetCommandHandler" />
public sealed class VersionCommandTool : IVersionStatusCommandHandler, IVersionPublishCommandHandler, IVersionSpawnCommandHandler, IVersionMajorBumpCommandHandler, IVersionPolicyGetCommandHandler, IVersionPolicySetCommandHandler
{
    private readonly IVersionLedgerRepository _ledgers;
    private readonly IVersionPublishService _publish;
    private readonly IMajorBumpService _majorBump;
    /// <summary>
    /// Per-workunit policy store read by spawn and policy get and written by policy set; a missing
    /// entry is replaced by a default config by each handler that reads it.
    /// </summary>
    private readonly ValraVan.Application.Abstractions.Versioning.IVersioningPolicyStore _policies;
    // Resolves the tenant's version scheme used to format the working version in status.
    // Optional — when absent, status falls back to the ledger's own working-version derivation.
    // Distinct from _policies, which stores the per-workunit policy config.
    private readonly ValraVan.Application.Abstractions.Versioning.IVersionSchemeResolver? _schemeResolver;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<VersionCommandTool> _logger;

    /// <summary>
    /// The scheme resolver is the last, optional parameter, so the class can be built without one
    /// and status then uses the ledger's own formatting.
    /// </summary>
    public VersionCommandTool(
        IVersionLedgerRepository ledgers,
        IVersionPublishService publish,
        IMajorBumpService majorBump,
        ValraVan.Application.Abstractions.Versioning.IVersioningPolicyStore policies,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<VersionCommandTool> logger,
        ValraVan.Application.Abstractions.Versioning.IVersionSchemeResolver? schemeResolver = null)
    {
        _ledgers = ledgers;
        _publish = publish;
        _majorBump = majorBump;
        _policies = policies;
        _schemeResolver = schemeResolver;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<VersionStatusResponse>> HandleAsync(VersionStatusRequest request, CancellationToken cancellationToken = default)
    {
        // Tenant and caller come from the request context, not the request body, so each ledger
        // and policy lookup below is keyed on the resolved TenantId.
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionStatusResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;
        if (string.IsNullOrWhiteSpace(request.WorkUnit))
            return Result<VersionStatusResponse>.Failure(new Error("invalid_request", "workUnit is required, e.g. 'github:owner/repo' or 'jira:PROJ'"));

        // The list of every line for the workunit is fetched before the single-ledger lookup, so
        // both the missing-ledger and found answers carry the same AllLines list.
        var allLines = (await _ledgers.ListLinesAsync(scope.TenantId, request.WorkUnit, cancellationToken).ConfigureAwait(false)).Select(l => l.Line).ToList();
        // The requested Line is passed through as given, with no default applied here.
        var ledger = await _ledgers.GetByWorkUnitAsync(scope.TenantId, request.WorkUnit, request.Line, cancellationToken).ConfigureAwait(false);
        // A missing ledger is a successful answer, not an error. Exists is false, every version
        // field is null and every pending count is zero.
        if (ledger is null)
            return Result<VersionStatusResponse>.Success(new VersionStatusResponse(
                request.WorkUnit, request.Line, Exists: false, WorkingVersion: null, CoreVersion: null, BoundBranch: null,
                LastRelease: null, Stage: null, IsStageless: false, LineStatus: null,
                PendingMajor: 0, PendingMinor: 0, PendingPatch: 0, HasPendingBumps: false, AllLines: allLines));

        // The current version is formatted by the tenant's resolved scheme when one is
        // available, otherwise derived by the ledger itself. Display only: nothing is changed.
        string current;
        if (_schemeResolver is null)
        {
            current = ledger.DeriveWorkingVersion();
        }
        else
        {
            var scheme = await _schemeResolver.ResolveAsync(scope.TenantId, request.WorkUnit, cancellationToken).ConfigureAwait(false);
            // The current UTC time is handed to the scheme, so two status calls on an unchanged
            // ledger may format the working version differently if the scheme uses the time.
            current = scheme.FormatWorking(ledger, DateTimeOffset.UtcNow);
        }
        // Stage is reported as null for a stageless ledger even though the ledger still holds a
        // Stage value; IsStageless tells the caller which case applies.
        return Result<VersionStatusResponse>.Success(new VersionStatusResponse(
            ledger.WorkUnitId, ledger.Line, Exists: true, WorkingVersion: current,
            CoreVersion: ledger.DeriveCoreVersion(), BoundBranch: ledger.BoundBranch,
            LastRelease: ledger.LastFinalized, Stage: ledger.IsStageless ? null : ledger.Stage, IsStageless: ledger.IsStageless, LineStatus: ledger.Status,
            PendingMajor: ledger.PendingMajor, PendingMinor: ledger.PendingMinor, PendingPatch: ledger.PendingPatch,
            HasPendingBumps: ledger.HasPendingBumps, AllLines: allLines));
    }

    /// <inheritdoc />
    public async Task<Result<VersionActionResponse>> HandleAsync(VersionPublishRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionActionResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;
        if (string.IsNullOrWhiteSpace(request.WorkUnit))
            return Result<VersionActionResponse>.Failure(new Error("invalid_request", "workUnit is required, e.g. 'github:owner/repo' or 'jira:PROJ'"));
        try
        {
            // The caller's scope is handed to the service along with the request.
            VersionFinalizeResult r;
            // RetryOutwardOnly picks the retry path instead of a full publish; both take the same
            // arguments and return the same result shape.
            if (request.RetryOutwardOnly)
                r = await _publish.RetryOutwardAsync(scope.TenantId, request.WorkUnit, request.Notes, scope, request.Line, cancellationToken).ConfigureAwait(false);
            else
                r = await _publish.PublishAsync(scope.TenantId, request.WorkUnit, request.Notes, scope, request.Line, cancellationToken).ConfigureAwait(false);
            // The response copies the outward attempt flags and detail, so a publish can succeed
            // here while reporting that its outward step failed.
            return Result<VersionActionResponse>.Success(new VersionActionResponse(r.WorkUnitId, r.Version, r.OutwardAttempted, r.OutwardSucceeded, r.OutwardDetail));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is mapped to version_action_refused and logged at
            // debug level; any other exception type leaves this method.
            _logger.LogDebug(ex, "version_publish refused for {WorkUnit}", request.WorkUnit);
            return Result<VersionActionResponse>.Failure(new Error("version_action_refused", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result<VersionActionResponse>> HandleAsync(VersionSpawnRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionActionResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;
        // All three names must be non-blank; for example FromLine "main" with NewLine " " fails
        // here before any ledger is read.
        if (string.IsNullOrWhiteSpace(request.WorkUnit) || string.IsNullOrWhiteSpace(request.FromLine) || string.IsNullOrWhiteSpace(request.NewLine))
            return Result<VersionActionResponse>.Failure(new Error("invalid_request", "workUnit, fromLine and newLine are required"));

        // The parent must exist and the target line must not, checked in that order, so a missing
        // parent is reported even when the new line also exists.
        var parent = await _ledgers.GetByWorkUnitAsync(scope.TenantId, request.WorkUnit, request.FromLine, cancellationToken).ConfigureAwait(false);
        if (parent is null)
            return Result<VersionActionResponse>.Failure(new Error("no_ledger", $"No '{request.FromLine}' line exists for '{request.WorkUnit}' to spawn from."));
        if (await _ledgers.GetByWorkUnitAsync(scope.TenantId, request.WorkUnit, request.NewLine, cancellationToken).ConfigureAwait(false) is not null)
            return Result<VersionActionResponse>.Failure(new Error("line_exists", $"Line '{request.NewLine}' already exists for '{request.WorkUnit}'."));

        try
        {
            // A new line inherits the parent's last published version as its seed.
            var policy = await _policies.GetAsync(scope.TenantId, Normalize(request.WorkUnit)!, cancellationToken).ConfigureAwait(false)
                ?? new ValraVan.Application.Abstractions.Versioning.VersioningPolicyConfig();
            bool stageless = !policy.DefaultStageless;
            // A blank BoundBranch is stored as null, and SpawnedFromLine records the parent line
            // name.
            var child = ValraVan.Domain.Aggregates.VersionLedger.Create(
                scope.TenantId, request.WorkUnit, request.NewLine,
                seedLastFinalized: parent.LastFinalized, boundBranch: string.IsNullOrWhiteSpace(request.BoundBranch) ? null : request.BoundBranch,
                spawnedFromLine: request.FromLine, staged: stageless,
                initialStage: stageless ? "alpha" : "release");
            // The new ledger is saved before the response is built; if Create throws, nothing is
            // saved and the exception is mapped below.
            await _ledgers.SaveAsync(child, cancellationToken).ConfigureAwait(false);
            // Spawning does no outward step, so both outward flags are false and the detail is
            // null.
            return Result<VersionActionResponse>.Success(new VersionActionResponse(child.WorkUnitId, child.DeriveWorkingVersion(), false, false, null));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Here ArgumentException is caught too, along with InvalidOperationException, and both
            // become version_action_refused.
            _logger.LogDebug(ex, "version_spawn refused for {WorkUnit}", request.WorkUnit);
            return Result<VersionActionResponse>.Failure(new Error("version_action_refused", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result<VersionMajorBumpResponse>> HandleAsync(VersionMajorBumpRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionMajorBumpResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;
        if (string.IsNullOrWhiteSpace(request.WorkUnit))
            return Result<VersionMajorBumpResponse>.Failure(new Error("invalid_request", "workUnit is required, e.g. 'github:owner/repo' or 'jira:PROJ'"));
        // Blank values fall back to defaults: a FromLine of "" becomes "main" and a Stage of null
        // becomes "alpha" before the service is called.
        var fromLine = string.IsNullOrWhiteSpace(request.FromLine) ? "main" : request.FromLine;
        var stage = string.IsNullOrWhiteSpace(request.Stage) ? "alpha" : request.Stage;
        try
        {
            MajorBumpResult res;
            // The service receives the caller's scope and the chosen stage; the response echoes
            // the new line name and its seed from the result.
            res = await _majorBump.InitiateMajorBumpAsync(scope.TenantId, request.WorkUnit, fromLine, request.Reason, scope, stage, cancellationToken).ConfigureAwait(false);
            return Result<VersionMajorBumpResponse>.Success(new VersionMajorBumpResponse(res.WorkUnitId, res.FromLine, res.NewLine, res.NewLineSeed, res.OutwardAttempted, res.OutwardSucceeded, res.OutwardDetail));
        }
        catch (ValraVan.Application.Inbox.MajorLineExistsException ex)
        {
            // Two named exceptions get their own error codes, major_line_exists and
            // major_bump_not_supported; any other InvalidOperationException becomes
            // version_action_refused, and other types propagate.
            _logger.LogDebug(ex, "version_major_bump refused (line exists) for {WorkUnit}", request.WorkUnit);
            return Result<VersionMajorBumpResponse>.Failure(new Error("major_line_exists", ex.Message));
        }
        catch (ValraVan.Application.Inbox.MajorBumpNotSupportedException ex)
        {
            _logger.LogDebug(ex, "version_major_bump refused (scheme unsupported) for {WorkUnit}", request.WorkUnit);
            return Result<VersionMajorBumpResponse>.Failure(new Error("major_bump_not_supported", ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "version_major_bump refused for {WorkUnit}", request.WorkUnit);
            return Result<VersionMajorBumpResponse>.Failure(new Error("version_action_refused", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result<VersionPolicyResponse>> HandleAsync(VersionPolicyGetRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionPolicyResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;
        // A blank workUnit becomes null and is passed to the store as is; "  github:o/r " is
        // trimmed to "github:o/r".
        var workUnit = Normalize(request.WorkUnit);
        var stored = await _policies.GetAsync(scope.TenantId, workUnit, cancellationToken).ConfigureAwait(false);
        // When nothing is stored, a default config is returned with IsStored false, so callers can
        // tell a saved policy from the defaults.
        var config = stored ?? new ValraVan.Application.Abstractions.Versioning.VersioningPolicyConfig();
        return Result<VersionPolicyResponse>.Success(ToResponse(workUnit, isStored: stored is not null, config));
    }

    /// <inheritdoc />
    public async Task<Result<VersionPolicyResponse>> HandleAsync(VersionPolicySetRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (!scopeResult.IsSuccess)
            return Result<VersionPolicyResponse>.Failure(scopeResult.Error);
        var scope = scopeResult.Value;

        // Every field of the config comes straight from the request; no stored values are merged
        // in, so the upsert replaces the whole policy.
        var config = new ValraVan.Application.Abstractions.Versioning.VersioningPolicyConfig
        {
            BumpSignalMode = request.BumpSignalMode,
            GraduationTopology = request.GraduationTopology,
            ChangelogSource = request.ChangelogSource,
            VersionScheme = request.VersionScheme,
            MaintenanceAccepts = request.MaintenanceAccepts,
            DefaultStageless = request.DefaultStageless
        };

        // Invalid vocabulary is rejected with the validator's message before anything is stored.
        var (valid, error) = ValraVan.Application.Abstractions.Versioning.VersioningPolicyVocabulary.Validate(config);
        // The validator's message is forwarded with the invalid_versioning_policy code and nothing
        // is written.
        if (!valid)
            return Result<VersionPolicyResponse>.Failure(new Error("invalid_versioning_policy", error!));

        // Unlike the other commands, set does not require a workUnit; a blank one is normalized to
        // null and stored under that key.
        var workUnit = Normalize(request.WorkUnit);
        await _policies.UpsertAsync(scope.TenantId, workUnit, config, cancellationToken).ConfigureAwait(false);
        // The response reports IsStored true and echoes the submitted config rather than
        // re-reading it from the store.
        return Result<VersionPolicyResponse>.Success(ToResponse(workUnit, isStored: true, config));
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input and otherwise the value with outer
    /// whitespace removed.
    /// </summary>
    private static string? Normalize(string? workUnit) => string.IsNullOrWhiteSpace(workUnit) ? null : workUnit.Trim();

    /// <summary>
    /// Maps a config field by field into the policy response, adding the workunit key and whether
    /// the policy came from the store.
    /// </summary>
    private static VersionPolicyResponse ToResponse(string? workUnit, bool isStored, ValraVan.Application.Abstractions.Versioning.VersioningPolicyConfig c) => new(
        WorkUnit: workUnit, IsStored: isStored, BumpSignalMode: c.BumpSignalMode, DefaultStageless: c.DefaultStageless,
        GraduationTopology: c.GraduationTopology, ChangelogSource: c.ChangelogSource, MaintenanceAccepts: c.MaintenanceAccepts,
        VersionScheme: c.VersionScheme);
}
