/*
 * Lets the UI browse and re-run imports from plugin-provided replay sources on behalf of the
 * signed-in user. Each source-specific call finds the source by plugin key and builds a scope from
 * the current identity, which throws when the user or tenant id is missing. ReplayContainerAsync
 * walks a container page by page through the source's cursor and replays items one at a time. It
 * tallies outcomes and forwards selected progress events, continuing past item failures but
 * stopping on cancellation.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiReplayService"/> impl. Resolved server-side
/// rather than from the client so the plugin can go through the same
/// CurrentScope the API uses for every request; passing scopes over the
/// SignalR circuit would force every plugin to re-validate identity.
/// </summary>
public sealed class ServerReplayService : IUiReplayService
{
    private readonly IEnumerable<IPluginReplaySource> _sources;
    private readonly IIdentityContext _identity;
    private readonly ILogger<ServerReplayService> _logger;

    public ServerReplayService(
        IEnumerable<IPluginReplaySource> sources,
        IIdentityContext identity,
        ILogger<ServerReplayService> logger)
    {
        _sources = sources;
        _identity = identity;
        _logger = logger;
    }

    /// <summary>
    /// Email may be absent and becomes an empty string, whereas user and tenant ids are required.
    /// The exception propagates, since no caller here catches it.
    /// </summary>
    private ScopeContext BuildScope()
    {
        if (string.IsNullOrEmpty(_identity.UserId) || string.IsNullOrEmpty(_identity.TenantId))
            throw new InvalidOperationException(
                "Replay requires an authenticated user — identity context has no UserId/TenantId.");
        return new ScopeContext
        {
            UserId = _identity.UserId,
            TenantId = _identity.TenantId,
            Email = _identity.Email ?? string.Empty,
        };
    }

    /// <summary>
    /// An in-memory projection of the injected sources, sorted by display name ignoring case and
    /// returned as a completed task; it needs no identity.
    /// </summary>
    public Task<IReadOnlyList<UiReplayPlugin>> ListPluginsAsync(CancellationToken ct = default)
    {
        var snapshot = _sources
            .Select(s => new UiReplayPlugin(s.PluginKey, s.DisplayName, s.ContainerLabel, s.ItemLabel))
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult<IReadOnlyList<UiReplayPlugin>>(snapshot);
    }

    public async Task<IReadOnlyList<UiReplayContainer>> ListContainersAsync(
        string pluginKey, CancellationToken ct = default)
    {
        var src = Find(pluginKey);
        // An unknown plugin key gives an empty list; a known key with no authenticated identity
        // gets the BuildScope exception instead.
        if (src is null) return Array.Empty<UiReplayContainer>();

        var rows = await src.ListContainersAsync(BuildScope(), ct);
        return rows.Select(c => new UiReplayContainer(c.Id, c.Label, c.KnownItemCount)).ToList();
    }

    public async Task<UiReplayItemsPage> ListItemsAsync(
        string pluginKey, string containerId, string? cursor, CancellationToken ct = default)
    {
        var src = Find(pluginKey);
        // An unknown plugin yields an empty page with no next cursor and a total of 0.
        if (src is null) return new UiReplayItemsPage(Array.Empty<UiReplayItem>(), null, 0);

        var page = await src.ListItemsAsync(BuildScope(), containerId, cursor, ct);
        return new UiReplayItemsPage(
            page.Items.Select(i => new UiReplayItem(i.Id, i.Title, i.Subtitle)).ToList(),
            page.NextCursor,
            page.TotalCount);
    }

    public async Task<UiReplayContainerResult> ReplayContainerAsync(
        string pluginKey, string containerId,
        IProgress<UiReplayStatus>? progress = null, CancellationToken ct = default)
    {
        var src = Find(pluginKey);
        if (src is null)
            return new UiReplayContainerResult(0, 0, 0,
                new[] { $"Plugin '{pluginKey}' not registered as replay source." });

        // The scope is built once, so identity is checked before the first page is fetched and the
        // same scope is reused for every page and item.
        var scope = BuildScope();
        var imported = 0;
        var failed = 0;
        var skipped = 0;
        var errors = new List<string>();
        var seenItems = 0;
        int? total = null;
        string? cursor = null;

        do
        {
            ct.ThrowIfCancellationRequested();
            var page = await src.ListItemsAsync(scope, containerId, cursor, ct);
            // The total is taken from the first page that supplies one and may stay null; the
            // final report then falls back to the count of items seen.
            total ??= page.TotalCount;

            foreach (var item in page.Items)
            {
                ct.ThrowIfCancellationRequested();
                seenItems++;
                // Reported before the item runs, so Done counts finished items: while the third
                // item replays, Done is 2.
                progress?.Report(new UiReplayStatus("replaying", imported + failed + skipped, total, item.Title));

                // Forward inner-loop progress (chiefly 'rate-limit-wait'
                // heartbeats) up to the modal so the user sees forward
                // motion during pacing/back-off delays.
                var itemProgress = new Progress<ReplayProgress>(rp =>
                {
                    // Only 'throttled' / 'rate-limit-wait' stages and
                    // events carrying a message are forwarded.
                    if (rp.Stage == "throttled"
                        || rp.Stage == "rate-limit-wait"
                        || !string.IsNullOrEmpty(rp.Message))
                    {
                        // The counters are read when the callback runs, not when the Progress
                        // instance was created. Progress<T> posts callbacks through the captured
                        // synchronization context or the thread pool, so a report may show counts
                        // from after this item finished.
                        progress?.Report(new UiReplayStatus(
                            Stage: rp.Stage,
                            Done: imported + failed + skipped,
                            Total: total,
                            CurrentItem: item.Title,
                            Message: rp.Message));
                    }
                });

                try
                {
                    // Items are awaited one at a time; no two items replay concurrently.
                    var result = await src.ReplayItemAsync(scope, containerId, item.Id, itemProgress, ct);
                    if (result.Success) imported++;
                    else
                    {
                        failed++;
                        // A failure without an error message still counts as failed but adds no
                        // entry, so errors can be shorter than the failed count.
                        if (!string.IsNullOrEmpty(result.Error)) errors.Add($"{item.Id}: {result.Error}");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Cancellation is rethrown by the clause above, so it aborts the whole replay.
                    // Any other exception counts as a failure, is recorded with the item id and
                    // logged, and the loop moves on to the next item.
                    failed++;
                    errors.Add($"{item.Id}: {ex.Message}");
                    _logger.LogWarning(ex,
                        "Replay item failed: plugin={Plugin} container={Container} item={Item}",
                        pluginKey, containerId, item.Id);
                }
            }

            // A null or empty next cursor ends the loop; pages returning "a", then "b", then null
            // mean three fetches.
            cursor = page.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));

        // For example, 5 imported and 2 failed produce "Imported 5, failed 2, skipped 0" with Done
        // equal to 7.
        progress?.Report(new UiReplayStatus(
            "done",
            imported + failed + skipped,
            total ?? seenItems,
            Message: $"Imported {imported}, failed {failed}, skipped {skipped}"));

        return new UiReplayContainerResult(imported, failed, skipped, errors);
    }

    /// <summary>
    /// Matching ignores case, and when several sources share a key the first in the injected
    /// sequence wins.
    /// </summary>
    private IPluginReplaySource? Find(string pluginKey)
        => _sources.FirstOrDefault(s => string.Equals(s.PluginKey, pluginKey, StringComparison.OrdinalIgnoreCase));
}
