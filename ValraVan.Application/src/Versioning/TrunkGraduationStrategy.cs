using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The trunk <see cref="IGraduationStrategy"/> (also registered as <c>tag-only</c>): closes the
/// predecessor line and opens the staged line <c>major/v{K+1}</c> at <c>0.0.0</c> on the trunk
/// itself, so no branch is cut — releases of the new major are told apart by their tags.
/// </summary>
public sealed class TrunkGraduationStrategy : IGraduationStrategy
{
    private readonly IVersionLedgerRepository _ledgers;
    private readonly ILogger<TrunkGraduationStrategy> _logger;

    public TrunkGraduationStrategy(IVersionLedgerRepository ledgers, ILogger<TrunkGraduationStrategy> logger, string strategyName = "trunk")
    {
        _ledgers = ledgers;
        _logger = logger;
        Topology = strategyName;
    }

    /// <inheritdoc />
    public string Topology { get; }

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
        string newLine = $"major/v{VersionLedger.MajorOf(fromLedger.LastFinalized) + 1}";

        fromLedger.InitiateMajorBump(newLine, reason);
        await _ledgers.SaveAsync(fromLedger, ct).ConfigureAwait(false);

        VersionLedger fresh = VersionLedger.Create(
            tenantId, workUnitId, newLine, "0.0.0", boundBranch: null, spawnedFromLine: fromLedger.Line,
            staged: true, initialStage: initialStage);
        await _ledgers.SaveAsync(fresh, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Major bump ({Topology}): opened line {NewLine} off {FromLine} for {WorkUnit} (tenant {TenantId})",
            Topology, newLine, fromLedger.Line, workUnitId, tenantId);

        return new MajorBumpResult(workUnitId, fromLedger.Line, newLine, "0.0.0", false, false,
            $"{Topology} topology: the new line stays on the trunk; no branch is cut.");
    }
}
