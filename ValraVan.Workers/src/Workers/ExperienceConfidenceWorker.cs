/*
 * Walks every stored experience page by page and counts its soft and other graph links. Each
 * experience recomputes its own confidence from those counts, and the worker saves those for which
 * the recompute, given MinDelta, returns true.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Repositories;
using ValraVan.Domain.ValueObjects;
using ValraVan.Workers;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>Settings of <see cref="ExperienceConfidenceWorker"/> (<c>Graph:ConfidenceWorker</c>).</summary>
public sealed class ExperienceConfidenceWorkerOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 3600;
    public int PageSize { get; set; } = 100;
    /// <summary>Smallest confidence change that is saved.</summary>
    public double MinDelta { get; set; } = 0.02;
}

/// <summary>
/// Recomputes each experience's confidence from its feedback, usage and graph links
/// (<c>Experience.RecomputeConfidenceFromSignals</c>) and saves the ones that moved.
/// </summary>
public sealed class ExperienceConfidenceWorker(
    IServiceScopeFactory scopes, IOptions<ExperienceConfidenceWorkerOptions> options, ILogger<ExperienceConfidenceWorker> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    private readonly ExperienceConfidenceWorkerOptions _options = options.Value;

    protected override bool Enabled => _options.Enabled;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var experiences = services.GetRequiredService<IExperienceRepository>();
        var graph = services.GetRequiredService<IExperienceGraphService>();
        // A page size below 1 becomes 1, which keeps the paging stop test below meaningful.
        var pageSize = Math.Max(1, _options.PageSize);
        var changed = 0;
        for (var page = 1; ; page++)
        {
            var batch = await experiences.GetPagedAsync(page, pageSize, ct).ConfigureAwait(false);
            foreach (var experience in batch.Items)
            {
                var node = await graph.GetGraphNodeAsync(experience.Id, ct).ConfigureAwait(false);
                var links = node is null
                    ? []
                    : node.OutgoingLinks.Concat(node.IncomingLinks).DistinctBy(l => l.Id).ToList();
                var soft = links.Count(l => l.LinkType == GraphLinkType.Soft);
                // Soft links and all remaining link types are passed as two separate counts.
                if (experience.RecomputeConfidenceFromSignals(soft, links.Count - soft, _options.MinDelta))
                {
                    await experiences.UpdateAsync(experience, ct).ConfigureAwait(false);
                    changed++;
                }
            }

            // Stops on a short page or once the pages cover TotalCount; the long cast keeps page
            // times size from overflowing. With 200 total and size 100, page 2 ends the loop
            // without fetching an empty page 3; with 250, page 3 returns 50 items and stops.
            if (batch.Items.Count < pageSize || (long)page * pageSize >= batch.TotalCount) break;
        }

        if (changed > 0) Logger.LogInformation("Experience confidence pass updated {Count} experiences", changed);
    }
}
