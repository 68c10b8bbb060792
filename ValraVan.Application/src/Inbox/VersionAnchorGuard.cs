using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>Options of the version anchor guard (section <c>Workers:VersionAnchorGuard</c>).</summary>
public sealed class VersionAnchorGuardOptions
{
    /// <summary>How many guard checks the worker runs at once.</summary>
    public int MaxWorkers { get; set; } = 1;
}

/// <summary>
/// Guards release anchors against history rewrites: when a forced push replaces the commit a
/// version line's last release is anchored to, a high-priority inbox item is raised for the
/// tenant, once per rewritten anchor.
/// </summary>
public sealed class VersionAnchorGuardService : IVersionAnchorGuard
{
    private readonly IVersionLedgerRepository _ledgers;
    private readonly IInboxProducer _inbox;
    private readonly ILogger<VersionAnchorGuardService> _logger;

    public VersionAnchorGuardService(IVersionLedgerRepository ledgers, IInboxProducer inbox, ILogger<VersionAnchorGuardService> logger)
    {
        _ledgers = ledgers;
        _inbox = inbox;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task CheckForcedPushAsync(string tenantId, string workUnitId, string branch, string beforeSha, string afterSha, CancellationToken ct = default)
    {
        if (string.Equals(beforeSha, afterSha, StringComparison.OrdinalIgnoreCase)) return;

        var lines = await _ledgers.ListLinesAsync(tenantId, workUnitId, ct).ConfigureAwait(false);
        foreach (var ledger in lines.Where(l => string.Equals(l.LastReleaseAnchorSha, beforeSha, StringComparison.OrdinalIgnoreCase)))
        {
            var correlationId = $"version-anchor-rewrite:{workUnitId}:{ledger.Line}:{beforeSha}";
            if (await _inbox.FindByCorrelationAsync(tenantId, correlationId, ct: ct).ConfigureAwait(false) is not null) continue;

            _logger.LogWarning(
                "Forced push on {Branch} of {WorkUnit} rewrote the release anchor {Sha} of line {Line} ({Version})",
                branch, workUnitId, beforeSha, ledger.Line, ledger.LastFinalized);
            await _inbox.EmitTenantAsync(tenantId, new InboxItemDraft
            {
                Title = $"Release anchor of {ledger.LastFinalized} rewritten by a forced push",
                Summary = $"A forced push to '{branch}' of {workUnitId} replaced commit {beforeSha} with {afterSha}. " +
                          $"Release {ledger.LastFinalized} of line '{ledger.Line}' was anchored to the replaced commit.",
                ContentType = "version-anchor-rewrite",
                ContentJson = JsonSerializer.Serialize(new { workUnitId, line = ledger.Line, version = ledger.LastFinalized, branch, beforeSha, afterSha }),
                Priority = "high",
                Source = "versioning",
                CorrelationId = correlationId,
            }, ct).ConfigureAwait(false);
        }
    }
}
