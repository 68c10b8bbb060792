using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Application.Versioning;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Inbox;

/// <summary>
/// E-Version-6: default <see cref="IMajorBumpService"/> — dispatches to a
/// per-topology <see cref="IGraduationStrategy"/> chosen from the resolved
/// policy switch <c>GraduationTopology</c> (D9).
///
/// <para>The <c>MajorLineExists</c> precondition lives here, not in a
/// strategy: every topology must refuse a second major on the same work unit,
/// so the guard is common to the whole fleet.</para>
/// </summary>
public sealed class VersionMajorBumpService : IMajorBumpService
{
    /// <summary>
    /// Used as the fallback map key. If the map holds nothing under it, the built-in instance is
    /// used directly.
    /// </summary>
    private const string DefaultGraduationTopology = "major-branch";

    private readonly IVersionLedgerRepository _ledgers;
    private readonly ILogger<VersionMajorBumpService> _logger;
    private readonly IVersioningPolicyConfigLoader? _policy;
    private readonly Dictionary<string, IGraduationStrategy> _strategies;
    private readonly IGraduationStrategy _defaultStrategy;
    // E-Version-5: must match the scheme VersionPublishService/RecordWorkItem use —
    // see the scheme note on VersionPublishService.
    // E-Version-8: the configured scheme the services must share — resolved
    // through IVersionSchemeResolver.
    private readonly IVersionSchemeResolver? _schemeResolver;

    public VersionMajorBumpService(
        IVersionLedgerRepository ledgers,
        IPluginRegistry plugins,
        ILogger<VersionMajorBumpService> logger,
        IVersioningPolicyConfigLoader? policy = null,
        IEnumerable<IGraduationStrategy>? strategies = null,
        ILogger<MajorBranchGraduationStrategy>? majorBranchLogger = null,
        IVersionSchemeResolver? schemeResolver = null)
    {
        _ledgers = ledgers;
        _logger = logger;
        _policy = policy;
        _schemeResolver = schemeResolver;

        // The always-available branch topology, constructed directly.
        _defaultStrategy = new MajorBranchGraduationStrategy(
            ledgers,
            plugins,
            majorBranchLogger ?? NullLogger<MajorBranchGraduationStrategy>.Instance);

        _strategies = BuildStrategyMap(strategies, _defaultStrategy);
    }

    /// <summary>
    /// Register the built-in branch topology plus every injected strategy,
    /// keyed by <see cref="IGraduationStrategy.Topology"/>.
    /// An injected strategy may replace the built-in one; a topology may
    /// otherwise be claimed by at most one type — a second distinct type for
    /// the same key is a deployment-configuration error and fails fast at
    /// construction.
    /// </summary>
    private static Dictionary<string, IGraduationStrategy> BuildStrategyMap(
        IEnumerable<IGraduationStrategy>? strategies,
        IGraduationStrategy defaultStrategy)
    {
        var map = new Dictionary<string, IGraduationStrategy>(StringComparer.OrdinalIgnoreCase)
        {
            [defaultStrategy.Topology] = defaultStrategy
        };

        foreach (var strategy in strategies ?? Array.Empty<IGraduationStrategy>())
        {
            // Only an entry other than the built-in instance counts as a prior claim. The first
            // injected strategy for a topology replaces the built-in one. A later strategy of the
            // same type is skipped, and one of a different type throws.
            if (map.TryGetValue(strategy.Topology, out var existing)
                && !ReferenceEquals(existing, defaultStrategy))
            {
                if (existing.GetType() != strategy.GetType())
                {
                    throw new InvalidOperationException(
                        $"Conflicting graduation strategies for Topology '{strategy.Topology}': " +
                        $"{existing.GetType().Name} and {strategy.GetType().Name} both claim it.");
                }
                // Same concrete type registered twice (e.g. DI-scan double-run) — first wins.
                continue;
            }

            map[strategy.Topology] = strategy;
        }

        return map;
    }

    public async Task<MajorBumpResult> InitiateMajorBumpAsync(
        string tenantId,
        string workUnitId,
        string fromLine,
        string reason,
        ScopeContext scope,
        string initialStage = "alpha",
        CancellationToken ct = default)
    {
        // Checked before any scheme or ledger lookup, so an unknown stage fails without I/O.
        if (!VersionStages.IsValid(initialStage))
        {
            throw new InvalidOperationException(
                $"Unknown initial stage '{initialStage}' — major bump refused (use alpha/beta/rc/release).");
        }

        // E-Version-5: calendar work units have no major axis — refuse before
        // any version/line is computed. E-Version-8: resolved per work unit.
        if (_schemeResolver is not null)
        {
            // Runs before the ledger read, so a calendar work unit is refused with
            // MajorBumpNotSupportedException even if it has no ledger. Without a resolver, no
            // calendar check happens.
            var resolvedScheme = await _schemeResolver.ResolveAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
            if (resolvedScheme.IsCalendar)
            {
                throw new MajorBumpNotSupportedException(
                    $"Version scheme '{resolvedScheme.Scheme}' for '{workUnitId}' is calendar-based — " +
                    "major-bump graduation is not supported (a calendar line is stageless and has no major axis).");
            }
        }

        var from = await _ledgers.GetByWorkUnitAsync(tenantId, workUnitId, fromLine, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"No version ledger exists for '{workUnitId}' line '{fromLine}'.");

        // MajorLineExists precondition — common to every topology: one open
        // major line (major/v<n>) per work unit, so a second major (v3) is
        // refused while v2 still exists, regardless of the chosen topology.
        var newMajor = VersionLedger.MajorOf(from.LastFinalized) + 1;
        var newLine = $"major/v{newMajor}";
        var existing = await _ledgers.GetByWorkUnitAsync(tenantId, workUnitId, newLine, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            throw new MajorLineExistsException(
                $"Line '{newLine}' already exists for '{workUnitId}' — major bump refused.");
        }

        // The strategy runs only after every common precondition has passed. It receives the
        // source ledger, not the new line name.
        var strategy = await SelectStrategyAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        return await strategy.ExecuteAsync(tenantId, workUnitId, from, reason, scope, initialStage, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// D9: pick the strategy per the resolved policy <c>GraduationTopology</c>.
    /// A topology with no matching registered strategy falls back to the
    /// always-available <c>major-branch</c> strategy so graduation never
    /// silently disappears. When no policy loader is wired (legacy
    /// construction), uses the single branch strategy.
    /// </summary>
    private async Task<IGraduationStrategy> SelectStrategyAsync(
        string tenantId,
        string workUnitId,
        CancellationToken ct)
    {
        // Without a loader, the built-in instance is used even if an injected strategy replaced it
        // in the map.
        if (_policy is null)
        {
            return _defaultStrategy;
        }

        var policy = await _policy.GetAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        if (_strategies.TryGetValue(policy.GraduationTopology, out var configured))
        {
            return configured;
        }

        _logger.LogWarning(
            "Graduation topology '{Topology}' for {WorkUnit} has no registered strategy; " +
            "falling back to '{Default}'",
            policy.GraduationTopology,
            workUnitId,
            DefaultGraduationTopology);

        // Prefers whatever the map holds under major-branch, which may be an injected replacement,
        // and otherwise uses the built-in instance.
        return _strategies.TryGetValue(DefaultGraduationTopology, out var fallback)
            ? fallback
            : _defaultStrategy;
    }
}

/// <summary>Major-bump refused: a major line already exists for the work unit.</summary>
public sealed class MajorLineExistsException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so callers that catch that type also catch this
    /// refusal.
    /// </summary>
    public MajorLineExistsException(string message) : base(message)
    {
    }
}

/// <summary>
/// E-Version-6: major bump refused because the work unit's
/// version scheme is calendar-based — a calendar line is stageless and has no
/// major axis (the calendar early-return guard).
/// </summary>
public sealed class MajorBumpNotSupportedException : InvalidOperationException
{
    public MajorBumpNotSupportedException(string message) : base(message)
    {
    }
}
