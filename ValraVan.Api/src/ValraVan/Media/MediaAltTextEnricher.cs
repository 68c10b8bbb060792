/*
 * Fills in alt text for stored images in the background. ExecuteAsync waits the startup delay,
 * then runs SweepAsync once at once and once per interval until the host stops. Each sweep opens
 * its own service scope and database context, takes a batch of pending or failed images, reads
 * each one's bytes from the blob store, asks the vision model for one sentence and saves the new
 * status on the row. Rows are shared with MediaAssetStore through AltTextStatus: the store sets
 * Pending at ingest, and the sweep moves a row to Done or Failed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ValraVan.AI.Vision;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Media.Infrastructure.Postgres;

/// <summary>Settings of the alt-text sweep (<c>Workers:MediaAltText</c>).</summary>
public sealed class MediaAltTextEnricherOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Clamped to at least one second when the timer is built, so zero or a negative value means
    /// one sweep per second.
    /// </summary>
    public int IntervalSeconds { get; set; } = 120;
    /// <summary>
    /// A negative value counts as zero and starts the first sweep without waiting.
    /// </summary>
    public int StartupDelaySeconds { get; set; } = 30;
    /// <summary>
    /// Raised to one in SweepAsync when it is zero or negative.
    /// </summary>
    public int MaxPerSweep { get; set; } = 20;
}

/// <summary>
/// Writes alt text for image assets left pending or failed (for instance while the vision model
/// was down at ingest): each sweep describes up to <c>MaxPerSweep</c> of them through the
/// registered <see cref="IVisionModel"/>. Without a vision model the sweep does nothing.
/// </summary>
public sealed class MediaAltTextEnricher(
    IServiceScopeFactory scopes, IOptions<MediaAltTextEnricherOptions> options, ILogger<MediaAltTextEnricher> logger) : BackgroundService
{
    private const string Prompt = "Describe this image in one short sentence, for use as its alt text.";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = options.Value;
        if (!o.Enabled) return;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, o.StartupDelaySeconds)), stoppingToken).ConfigureAwait(false);
            // The do-while sweeps right after the delay, before the first tick; a failed sweep is
            // only logged, so later ticks still run.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, o.IntervalSeconds)));
            do
            {
                try
                {
                    await SweepAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Alt-text sweep failed; the next runs on schedule");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Describes one batch; returns how many assets got alt text.</summary>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var vision = scope.ServiceProvider.GetService<IVisionModel>();
        if (vision is null) return 0;
        var blobs = scope.ServiceProvider.GetRequiredService<IBlobStore>();
        await using var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<MediaDbContext>>()
            .CreateDbContextAsync(ct).ConfigureAwait(false);

        // Oldest UpdatedAt first. Every processed asset, whether it succeeds or fails, gets a new
        // UpdatedAt, so assets that keep failing move to the back and a batch of 20 repeat
        // failures does not keep newer pending images waiting.
        var due = await db.Assets
            .Where(a => (a.AltTextStatus == MediaAltTextStatus.Pending || a.AltTextStatus == MediaAltTextStatus.Failed)
                        && a.ContentType.StartsWith("image/"))
            .OrderBy(a => a.UpdatedAt)
            .Take(Math.Max(1, options.Value.MaxPerSweep))
            .ToListAsync(ct).ConfigureAwait(false);

        var described = 0;
        foreach (var asset in due)
        {
            try
            {
                using var bytes = new MemoryStream();
                await using (var data = await blobs.GetObjectAsync(MediaAssetStore.Bucket, asset.ObjectName, ct).ConfigureAwait(false))
                    await data.CopyToAsync(bytes, ct).ConfigureAwait(false);
                var result = await vision.AnalyzeImageAsync(bytes.ToArray(), Prompt, ct: ct).ConfigureAwait(false);
                asset.AltText = result.Content.Trim();
                asset.AltTextStatus = MediaAltTextStatus.Done;
                described++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Alt text for media {Id} failed", asset.Id);
                // Failed rows match the query again, so the next sweep retries this asset.
                asset.AltTextStatus = MediaAltTextStatus.Failed;
            }

            asset.UpdatedAt = DateTime.UtcNow;
        }

        // The rows were loaded tracked, so one save writes every status change; cancellation
        // before this point leaves the whole batch as it was.
        if (due.Count > 0) await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return described;
    }
}
