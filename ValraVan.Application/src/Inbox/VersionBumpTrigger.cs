/*
 * Picks the work unit and line from the attach context, loads that work unit's policy (or the
 * built-in defaults), and asks the bump signal provider whose mode matches for a rule. It then
 * applies the rule to the line's ledger, creating the ledger when none exists yet. The ledger is
 * saved before its claim is recorded. Only after that is a newly created non-main line noted on
 * the main line's ledger as spawned.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Turns an attached child item into a version bump on its work unit's ledger (work unit
/// <c>source:unit</c>, line = the child's version branch or <c>main</c>). The bump level comes from the
/// <see cref="IBumpSignalProvider"/> whose mode the work unit's policy names; no rule means no bump.
/// Each (ledger, line, item, rule, correlation, content type) is claimed once, so a replayed attach
/// does not bump twice. Failures are logged and never fail the attach.
/// </summary>
public sealed class VersionBumpTrigger : IVersionBumpTrigger
{
    /// <summary>
    /// The line used when the context has no branch, and the line whose ledger records spawns of
    /// other lines.
    /// </summary>
    private const string MainLine = "main";

    private readonly IVersionLedgerRepository _ledgers;
    private readonly IEnumerable<IBumpSignalProvider> _providers;
    /// <summary>
    /// Optional: when absent, every work unit gets a default VersioningPolicyConfig.
    /// </summary>
    private readonly IVersioningPolicyConfigLoader? _policy;
    private readonly ILogger<VersionBumpTrigger> _logger;

    public VersionBumpTrigger(
        IVersionLedgerRepository ledgers,
        IEnumerable<IBumpSignalProvider> providers,
        ILogger<VersionBumpTrigger> logger,
        IVersioningPolicyConfigLoader? policy = null)
    {
        _ledgers = ledgers;
        _providers = providers;
        _logger = logger;
        _policy = policy;
    }

    public async Task OnChildAttachedAsync(VersionBumpContext context, CancellationToken ct = default)
    {
        // UnitOfWork wins over CandidateUnitOfWork. With both empty there is nothing to key a
        // ledger on, so nothing happens. For example, Source "gh" and unit "api" give work unit
        // "gh:api".
        var unit = !string.IsNullOrEmpty(context.UnitOfWork) ? context.UnitOfWork : context.CandidateUnitOfWork;
        if (string.IsNullOrEmpty(unit)) return;
        var workUnitId = context.Source + ":" + unit;
        // A blank or whitespace-only branch falls back to main.
        var line = string.IsNullOrWhiteSpace(context.Branch) ? MainLine : context.Branch;

        try
        {
            // With no loader, the defaults apply: BumpSignalMode "inbox-event" and
            // DefaultStageless true.
            var policy = _policy is null
                ? new VersioningPolicyConfig()
                : await _policy.GetAsync(context.TenantId, workUnitId, ct).ConfigureAwait(false);
            // Modes match ordinally and case-sensitively. If several providers share a mode, the
            // first one enumerated is used.
            var provider = _providers.FirstOrDefault(p => string.Equals(p.Mode, policy.BumpSignalMode, StringComparison.Ordinal));
            if (provider is null)
            {
                _logger.LogWarning("No bump signal provider for mode {Mode}; no bump for {WorkUnit}", policy.BumpSignalMode, workUnitId);
                return;
            }

            var rule = await provider.ResolveAsync(context, ct).ConfigureAwait(false);
            // A missing rule or a level that VersionBumpLevels rejects ends the call silently,
            // without a log entry.
            if (rule is null || !VersionBumpLevels.IsValid(rule.BumpLevel)) return;

            var ledger = await _ledgers.GetByWorkUnitAsync(context.TenantId, workUnitId, line, ct).ConfigureAwait(false);
            var created = ledger is null;
            // A stageless default gives an unstaged ledger starting at Release; otherwise the
            // ledger is staged and starts at Alpha.
            ledger ??= VersionLedger.Create(context.TenantId, workUnitId, line,
                staged: !policy.DefaultStageless, initialStage: policy.DefaultStageless ? VersionStages.Release : VersionStages.Alpha);

            if (!ledger.AcceptsBumpLevel(rule.BumpLevel))
            {
                _logger.LogWarning("Line {Line} of {WorkUnit} is maintenance and refuses a {Level} bump (rule {Rule})",
                    line, workUnitId, rule.BumpLevel, rule.RuleId);
                return;
            }

            // A ledger created in this call was not in the store, so the claim lookup is skipped
            // for it.
            if (!created && await _ledgers.IsBumpClaimedAsync(ledger.Id, line, context.ChildItemId, rule.RuleId,
                    context.CorrelationId, context.ContentType, ct).ConfigureAwait(false))
            {
                return;
            }

            ledger.RecordBump(rule.BumpLevel, context.ChildItemId, rule.RuleId, context.Source, context.CorrelationId, context.ContentType);
            // The stage only moves forward, and only on staged ledgers: the transition applies
            // when its rank is above the current stage's rank.
            if (!string.IsNullOrEmpty(rule.StageTransition) && ledger.Staged
                && VersionStages.Rank(rule.StageTransition) > VersionStages.Rank(ledger.Stage))
            {
                ledger.ChangeStage(rule.StageTransition);
            }

            // The save comes first, so a save that throws leaves no claim behind and a replayed
            // attach can try the bump again.
            await _ledgers.SaveAsync(ledger, ct).ConfigureAwait(false);
            await _ledgers.ClaimBumpAsync(context.TenantId, ledger.Id, line, context.ChildItemId, rule.RuleId,
                context.CorrelationId, context.ContentType, ct).ConfigureAwait(false);

            // Only the first bump of a new non-main line with LineSpawn set reaches this branch.
            // If main has no ledger yet, the spawn is not recorded.
            if (created && rule.LineSpawn && line != MainLine)
            {
                var parent = await _ledgers.GetByWorkUnitAsync(context.TenantId, workUnitId, MainLine, ct).ConfigureAwait(false);
                if (parent is not null)
                {
                    parent.RecordLineSpawn(line, "rule:" + rule.RuleId);
                    await _ledgers.SaveAsync(parent, ct).ConfigureAwait(false);
                }
            }

            _logger.LogInformation("Recorded {Level} bump on {WorkUnit} line {Line} (rule {Rule}, item {Item})",
                rule.BumpLevel, workUnitId, line, rule.RuleId, context.ChildItemId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The catch filter leaves OperationCanceledException alone, so cancellation still
            // reaches the caller.
            _logger.LogWarning(ex, "Version bump for {WorkUnit} line {Line} failed; the attach is unaffected", workUnitId, line);
        }
    }
}
