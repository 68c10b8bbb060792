using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Outcome of one <see cref="InboxUnitOfWorkBackfillService"/> run (observability — the §cadg
/// decommission gate reads the log line this feeds).
/// </summary>
public sealed record UnitOfWorkBackfillResult(int Processed, int Derived, int Skipped);

/// <summary>
/// <c>ValraVan.INBOX-UOW-DERIVE.1</c> §cade(2) — one-off backfill for already-persisted inbox
/// rows. Enricher results are cached at ingest forever, so a rule or enricher edit never reaches
/// old rows; this pass re-derives <c>UnitOfWorkId</c> for every row the current rules attribute,
/// and records the cached result on the row when nothing rule-derived applies.
/// <para>
/// <b>Triggers:</b> (a) a rule that attributes rows which pre-date it; (b) correcting the
/// §cade(3) check-run enricher after the first build attributed the check ref's incidental
/// <c>check_run_id</c> to every run of that check; (c) the §cadg decommission — run against the
/// production inbox BEFORE <c>DROP COLUMN UnitOfWorkId</c>, otherwise the dedicated column's data
/// is lost and the extension store loses all old rows.
/// </para>
/// <para>
/// <b>Safe to re-run to convergence</b> — a second pass over an already-converged store is a
/// no-op: rule-wins, indexed-UoW preservation, and the null-only write-back all reproduce the
/// stored value. No new endpoint, purely background, and no writes when nothing changes.
/// </para>
/// <para>
/// <b>Clash-safety is inherited, not bypassed</b> — connectors are enumerated by registered
/// <see cref="IAggregateKeyEnricher"/>s exactly as at ingest; an unregistered connector's raw
/// fallback cannot manufacture a cross-vendor cohesion-plane key. A failure in one batch is
/// logged and skipped — the backfill is best-effort and must never crash the host.
/// </para>
/// </summary>
public sealed class InboxUnitOfWorkBackfillService : BackgroundService
{
    internal const int BatchSize = 500;
    internal const int MaxBatches = 100;

    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InboxUnitOfWorkBackfillService> _logger;

    public InboxUnitOfWorkBackfillService(
        IServiceScopeFactory scopeFactory,
        ILogger<InboxUnitOfWorkBackfillService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Prospective rows got their key at ingest; wait out startup work first.
        try { await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // A BackgroundService is a singleton, so the store and enrichers come from a scope created
        // here. The scope stays open for the whole run and is disposed only after the summary is
        // logged.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IInboxService>();
        var enrichers = scope.ServiceProvider.GetServices<IAggregateKeyEnricher>().ToArray();

        var result = await RunAsync(store, enrichers, stoppingToken).ConfigureAwait(false);
        _logger.LogInformation(
            "InboxUnitOfWorkBackfill: processed {Processed} rows, derived {Derived}, skipped {Skipped}",
            result.Processed, result.Derived, result.Skipped);
    }

    internal async Task<UnitOfWorkBackfillResult> RunAsync(
        IInboxService store,
        IReadOnlyList<IAggregateKeyEnricher> enrichers,
        CancellationToken ct)
    {
        // ToDictionary throws if two enrichers share a source name differing only by case, and
        // that happens before any row is read.
        var enricherBySource = enrichers.ToDictionary(e => e.Source, StringComparer.OrdinalIgnoreCase);

        int processed = 0, derived = 0, skipped = 0;
        // Only rows of sources with a registered enricher are read, so an unregistered source's
        // raw key never becomes a unit of work.
        var batches = store.StreamMissingUnitOfWorkAsync(enricherBySource.Keys.ToList(), BatchSize, ct)
            .GetAsyncEnumerator(ct);
        try
        {
            int batch = 0;
            while (await batches.MoveNextAsync().ConfigureAwait(false))
            {
                // The cap limits one run to 100 × 500 = 50,000 rows. The 101st batch is fetched
                // but not processed.
                if (++batch > MaxBatches)
                {
                    _logger.LogWarning("InboxUnitOfWorkBackfill: stopped after {MaxBatches} batches (safety cap); rerun to continue", MaxBatches);
                    break;
                }
                var updates = new List<(Guid Id, string UnitOfWork)>();
                foreach (var row in batches.Current)
                {
                    // Cancellation is checked per row, so a stop request ends the run mid-batch.
                    // No summary is logged then, because the exception leaves ExecuteAsync.
                    ct.ThrowIfCancellationRequested();
                    // Processed is counted before the try. Once the loop completes, Processed
                    // equals Derived plus Skipped.
                    processed++;
                    try
                    {
                        string? key = null;
                        if (enricherBySource.TryGetValue(row.Source, out var enricher))
                        {
                            key = enricher.TryDeriveUnitOfWork(row.AggregateKey, row.Title);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            updates.Add((row.Id, key));
                        }
                        else
                        {
                            // Rows no enricher attributes keep no unit of work.
                            skipped++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown here so the general handler below does not
                        // count it as a skipped row.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Skipped covers both failed rows and rows left unattributed. The log
                        // line does not tell them apart.
                        skipped++;
                        _logger.LogWarning(ex, "InboxUnitOfWorkBackfill: failed to enrich {MessageId}, skipping",
                            row.Id);
                    }
                }

                if (updates.Count == 0) continue;
                try
                {
                    await store.BulkUpdateUnitOfWorkAsync(updates, ct).ConfigureAwait(false);
                    derived += updates.Count;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed batch write is logged and its rows counted as skipped.
                    skipped += updates.Count;
                    _logger.LogWarning(ex, "InboxUnitOfWorkBackfill: batch write of {Count} rows failed, skipping", updates.Count);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed batch fetch ends the run; rows already handled keep their counts.
            _logger.LogError(ex, "InboxUnitOfWorkBackfill: failed to fetch a batch, skipping the rest of this run");
        }
        finally
        {
            // The enumerator is disposed on every exit path, including the cap break and
            // cancellation.
            await batches.DisposeAsync().ConfigureAwait(false);
        }

        return new UnitOfWorkBackfillResult(processed, derived, skipped);
    }
}
