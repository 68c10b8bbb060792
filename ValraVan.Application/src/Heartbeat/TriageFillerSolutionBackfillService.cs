using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Boot-once backfill that scrubs the "filler solutions" heartbeat triage wrote as placeholders into
/// <c>Solution</c>/<c>Outcome</c>. It scans every stored Experience, classifies the strict par-twin footprint
/// (<see cref="ClassifyFiller"/> — either the whole-Solution-is-Outcome twin <b>or</b> the exact
/// <c>Triaged: </c> Solution-prefix + <c>Tier: </c> Outcome-prefix par),
/// and clears only the matching bytes, keeping the substantive side. The graph service is invoked only for
/// the experiences it changed.
/// 
/// Deliberately one-shot, not a recurring worker: running this each heartbeat would re-clear seconds-old
/// filler twins and fight the wave in flight.
/// 
/// It does <b>not</b> touch triage rows whose Solutions are lane/route prose: that prose begins with neither
/// prefix, so shape alone never matches it.
/// </summary>
public sealed class TriageFillerSolutionBackfillService : BackgroundService
{
    /// <summary>
    /// With this wait, a stop requested during startup cancels the job before any database read.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);
    internal const int PageSize = 200;
    internal const int MaxPages = 100;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TriageFillerSolutionBackfillService> _logger;

    public TriageFillerSolutionBackfillService(
        IServiceScopeFactory scopeFactory,
        ILogger<TriageFillerSolutionBackfillService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let startup settle before the database sees one full-table scan.
        await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false);

        try
        {
            // A hosted service lives for the whole app, so the repository and graph service are
            // resolved from a scope that ends when this pass ends.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<IExperienceRepository>();
            var graphService = scope.ServiceProvider.GetRequiredService<IExperienceGraphService>();
            var result = await RunAsync(repository, graphService, stoppingToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Triage filler-solution backfill done — scanned {Scanned}, cleared {Cleared} twin footprints",
                result.Scanned,
                result.Cleared);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Triage filler-solution backfill failed");
        }
    }

    internal static async Task<FillerSolutionBackfillResult> RunAsync(
        IExperienceRepository repository,
        IExperienceGraphService? graphService,
        CancellationToken ct,
        ILogger? logger = null)
    {
        var scanned = 0;
        var cleared = 0;
        // Each boot scans at most 100 pages of 200, that is 20,000 rows. Rows beyond that are not
        // seen on this pass.
        for (var page = 1; page <= MaxPages && !ct.IsCancellationRequested; page++)
        {
            var paged = await repository.GetPagedAsync(page, PageSize, ct).ConfigureAwait(false);
            // An empty page is taken as the end of the table.
            if (!paged.Items.Any())
                break;

            foreach (var experience in paged.Items)
            {
                if (ct.IsCancellationRequested)
                    break;
                scanned++;
                if (!ApplyClear(experience))
                    continue;

                // Persisted, race-safe retry: the clear and the match both re-check on the fresh copy, so stale
                // page state retries onto the fresh row or drops, never clobbers. Per-row exhaustion is
                // survivable — the next boot's pass retries it.
                try
                {
                    // The retry reloads the row and reruns ApplyClear on the fresh copy, so only
                    // bytes that still match are cleared. A false result means the fresh row no
                    // longer matches, so it is skipped and not counted as cleared.
                    if (!await ValraVan.Application.Resilience.ConcurrencyRetry.ExecuteAsync(
                            experience,
                            ct => repository.GetByIdAsync(experience.Id, ct),
                            ApplyClear,
                            (e, ct) => repository.SaveAsync(e, ct),
                            ct,
                            4,
                            logger: logger,
                            subject: $"Experience {experience.Id} filler-clear").ConfigureAwait(false))
                        continue;
                }
                catch (ValraVan.Storage.Abstractions.ConcurrencyException ex)
                {
                    // ExecuteAsync passes no logger, so on the hosted path this warning is not
                    // written. The row is left as stored and only the cleared count reflects it.
                    logger?.LogWarning(
                        ex,
                        "Filler-clear for {ExperienceId} lost every attempt — the next boot retries it",
                        experience.Id);
                    continue;
                }

                // Recomputation is requested only after the save succeeded, so unchanged rows and
                // rows whose retries were lost never queue graph work.
                if (graphService != null)
                    await graphService.MarkForRecomputationAsync(experience.Id, ct).ConfigureAwait(false);
                cleared++;
            }
        }
        // Scanned counts every row inspected, whether or not it matched. Cleared counts only rows
        // that were saved.
        return new FillerSolutionBackfillResult(scanned, cleared);
    }

    /// <summary>
    /// Clears exactly the stored bytes that match the par-twin footprint (<see cref="ClassifyFiller"/>),
    /// leaving the substantive (triage-derived) side untouched; a no-op classification reports false.
    /// </summary>
    private static bool ApplyClear(Experience experience)
    {
        // Either flag alone is enough to rewrite the row. Title, Description and Problem are
        // passed back unchanged.
        var (stripSolution, stripOutcome) = ClassifyFiller(experience);
        if (!stripSolution && !stripOutcome)
            return false;

        experience.UpdateContent(
            experience.Title,
            experience.Description,
            experience.Problem,
            stripSolution ? string.Empty : experience.Solution,
            stripOutcome ? string.Empty : experience.Outcome,
            eventNarrative: null);
        return true;
    }

    /// <summary>
    /// The exact par-twin footprint this service retires, on experiences created by heartbeat triage:
    /// a Solution starting with "Triaged: " and an Outcome starting with "Tier: ". A
    /// whole-Solution-is-Outcome twin clears both sides, so a half-cleared row reaches the
    /// same endpoint. Lane/route prose in both columns starts with neither prefix, and that stays.
    /// </summary>
    internal static (bool StripSolution, bool StripOutcome) ClassifyFiller(Experience experience)
    {
        // Only rows whose creator contains this tag, in any case, are ever considered. Rows
        // written by anyone else are never touched.
        if (!experience.CreatedBy.Contains("heartbeat-triage", StringComparison.OrdinalIgnoreCase))
            return (false, false);

        var solution = experience.Solution;
        var outcome = experience.Outcome;
        // The whole-twin check runs before the prefix checks, so identical text in both fields
        // clears both sides whatever its prefix. Whitespace-only twins are excluded and fall
        // through to the prefix checks.
        if (!string.IsNullOrWhiteSpace(solution) && string.Equals(solution, outcome, StringComparison.Ordinal))
            return (true, true);

        // The literal lead-ins of the synthesized summary and outcome strings.
        var stripSolution = solution.StartsWith("Triaged: ", StringComparison.Ordinal);
        var stripOutcome = outcome.StartsWith("Tier: ", StringComparison.Ordinal);
        return (stripSolution, stripOutcome);
    }
}
