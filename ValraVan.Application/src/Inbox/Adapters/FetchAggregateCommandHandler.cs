using Dispatch;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox.Adapters;

/// <summary>
/// Routes <see cref="FetchAggregateCommand"/> to the <see cref="IInboxAggregateRemoteFetcher"/>
/// registered for the requested source. Source names are matched case-insensitively.
/// </summary>
public sealed class FetchAggregateCommandHandler : IRequestHandler<FetchAggregateCommand, RemoteSnapshot>
{
    private readonly Dictionary<string, IInboxAggregateRemoteFetcher> _fetchersBySource;
    private readonly ILogger<FetchAggregateCommandHandler> _logger;

    public FetchAggregateCommandHandler(
        IEnumerable<IInboxAggregateRemoteFetcher> fetchers,
        ILogger<FetchAggregateCommandHandler> logger)
    {
        _logger = logger;
        // ToDictionary throws on a duplicate key, so two fetchers whose Source differs only by
        // case fail construction of this handler.
        _fetchersBySource = fetchers.ToDictionary(f => f.Source, StringComparer.OrdinalIgnoreCase);
    }

    public Task<RemoteSnapshot?> HandleAsync(FetchAggregateCommand cmd, CancellationToken ct)
    {
        if (!_fetchersBySource.TryGetValue(cmd.PluginName, out var fetcher))
        {
            // No fetcher registered for this source. Log at Debug so an
            // operator can inspect why a peer wasn't contributing.
            _logger.LogDebug(
                "No IInboxAggregateRemoteFetcher registered for source '{Source}' (aggregate={Aggregate})",
                cmd.PluginName, cmd.AggregateKey);
            // A null snapshot means the source has no fetcher here; callers must treat it as
            // absent, not as an error.
            return Task.FromResult<RemoteSnapshot?>(null);
        }

        // The fetcher's task is returned directly, so its exceptions and cancellation reach the
        // caller unchanged.
        return fetcher.FetchAsync(cmd.AggregateKey, cmd.Scope, ct);
    }
}
