/*
 * Once per interval, asks the graph service to recompute soft links across all experiences,
 * passing the configured batch size and maximum vector distance, and logs the count it returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Interfaces;

namespace ValraVan.Workers;

/// <summary>Settings of <see cref="ExperienceGraphWorker"/> (<c>Workers:ExperienceGraph</c>).</summary>
public sealed class ExperienceGraphWorkerOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Defaults to one pass per hour, after the base worker's 30-second initial delay.
    /// </summary>
    public int IntervalSeconds { get; set; } = 3600;
    /// <summary>
    /// Passed through unchanged; unlike the interval, no lower bound is applied here.
    /// </summary>
    public int BatchSize { get; set; } = 50;
    /// <summary>Largest vector distance still linked softly.</summary>
    public double MaxDistance { get; set; } = 0.35;
}

/// <summary>Recomputes the experience graph's soft links on each pass.</summary>
public sealed class ExperienceGraphWorker(
    IServiceScopeFactory scopes, IOptions<ExperienceGraphWorkerOptions> options, ILogger<ExperienceGraphWorker> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    private readonly ExperienceGraphWorkerOptions _options = options.Value;

    protected override bool Enabled => _options.Enabled;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var graph = services.GetRequiredService<IExperienceGraphService>();
        var links = await graph.ComputeAllSoftLinksAsync(_options.BatchSize, _options.MaxDistance, ct).ConfigureAwait(false);
        // Logged on every pass, including when zero links were computed.
        Logger.LogInformation("Experience graph pass computed {Links} soft links", links);
    }
}
