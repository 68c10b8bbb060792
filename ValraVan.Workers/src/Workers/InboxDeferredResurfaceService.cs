using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Workers;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>Settings of <see cref="InboxDeferredResurfaceService"/> (<c>Workers:InboxDeferredResurface</c>).</summary>
public sealed class InboxDeferredResurfaceOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 60;
    /// <summary>Most threads resurfaced in one pass.</summary>
    public int BatchSize { get; set; } = 500;
}

/// <summary>
/// The host-service caller of <see cref="IInboxAggregateStore.ResurfaceDueDeferredAsync"/>: each pass
/// returns the open threads whose deferral has run out to the inbox.
/// </summary>
public sealed class InboxDeferredResurfaceService(
    IServiceScopeFactory scopes, IOptions<InboxDeferredResurfaceOptions> options, ILogger<InboxDeferredResurfaceService> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    private readonly InboxDeferredResurfaceOptions _options = options.Value;

    protected override bool Enabled => _options.Enabled;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var store = services.GetRequiredService<IInboxAggregateStore>();
        var count = await store.ResurfaceDueDeferredAsync(DateTime.UtcNow, _options.BatchSize, ct).ConfigureAwait(false);
        if (count > 0) Logger.LogInformation("Resurfaced {Count} deferred inbox threads", count);
    }
}
