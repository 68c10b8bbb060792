using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Services;

namespace ValraVan.Workers;

/// <summary>
/// Embeds extracted experiences that are not yet in the vector index: each pass hands the unembedded
/// ones to <see cref="ExperienceEmbeddingService"/>.
/// </summary>
public sealed class ExperienceEmbeddingSubscriber(IServiceScopeFactory scopes, ILogger<ExperienceEmbeddingSubscriber> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    public const int BatchSize = 50;

    protected override bool Enabled => true;

    protected override TimeSpan Interval => TimeSpan.FromMinutes(1);

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var embedding = services.GetRequiredService<ExperienceEmbeddingService>();
        var result = await embedding.EmbedUnembeddedAsync(BatchSize, cancellationToken: ct).ConfigureAwait(false);
        if (result.Processed > 0 || result.Errors > 0)
            Logger.LogInformation("Embedded {Processed} experiences ({Errors} errors)", result.Processed, result.Errors);
    }
}
