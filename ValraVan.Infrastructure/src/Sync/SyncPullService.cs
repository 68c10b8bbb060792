using System.Net.Http.Headers;
using System.Net.Http.Json;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Exchanges intents with the hub at <c>Sync:BaseUrl</c>: one <c>POST {BaseUrl}/api/sync/exchange</c>
/// carries this instance's pending journal up and brings back the intents after the stored cursor,
/// which are handed, in sequence order, to the <see cref="ISyncIntentHandler"/> for their kind.
/// Runs every <see cref="SyncPullOptions.PollInterval"/> or when <see cref="SyncWakeup"/> fires.
/// </summary>
public sealed class SyncPullService(
    IServiceScopeFactory scopes,
    IHttpClientFactory http,
    ISyncAppender appender,
    SyncWakeup wakeup,
    IOptionsMonitor<SyncPullOptions> options,
    ILogger<SyncPullService> logger) : BackgroundService
{
    /// <summary>The <c>sync_cursors</c> row holding the last hub sequence applied here.</summary>
    public const string CursorOrigin = "hub";

    /// <summary>The request body of one exchange.</summary>
    public sealed record ExchangeRequest(string? Origin, long After, IReadOnlyList<SyncAppender.Entry> Intents);

    /// <summary>One intent the hub hands back, with its sequence and the origin that wrote it.</summary>
    public sealed record Arrival(long Seq, string Origin, SyncIntent Intent);

    /// <summary>The hub's answer: the last outbound sequence it took, and what is new for this origin.</summary>
    public sealed record ExchangeResponse(long Accepted, IReadOnlyList<Arrival>? Intents);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (options.CurrentValue.IsConfigured)
                    await ExchangeOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "A sync exchange failed; the loop continues");
            }

            try { await wakeup.WaitAsync(options.CurrentValue.PollInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Runs one exchange; returns how many arrivals were applied.</summary>
    public async Task<int> ExchangeOnceAsync(CancellationToken ct)
    {
        var opts = options.CurrentValue;
        var journal = appender as SyncAppender;
        var outbound = journal?.Pending() ?? [];

        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValraVanDbContext>();
        var cursor = await db.SyncCursors.FirstOrDefaultAsync(c => c.Origin == CursorOrigin, ct).ConfigureAwait(false);

        using var client = http.CreateClient(nameof(SyncPullService));
        using var request = new HttpRequestMessage(HttpMethod.Post, opts.BaseUrl!.TrimEnd('/') + "/api/sync/exchange")
        {
            Content = JsonContent.Create(new ExchangeRequest(opts.Origin, cursor?.Offset ?? 0, outbound), options: SyncIntent.Json),
        };
        if (!string.IsNullOrWhiteSpace(opts.Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.Token);

        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<ExchangeResponse>(SyncIntent.Json, ct).ConfigureAwait(false);
        if (answer is null) return 0;

        journal?.Acknowledge(answer.Accepted);

        var handlers = scope.ServiceProvider.GetServices<ISyncIntentHandler>().ToList();
        int applied = 0;
        foreach (var arrival in (answer.Intents ?? []).OrderBy(a => a.Seq))
        {
            if (cursor is not null && arrival.Seq <= cursor.Offset) continue;
            var addressed = arrival.Intent.TargetOrigin is null
                            || string.Equals(arrival.Intent.TargetOrigin, opts.Origin, StringComparison.Ordinal);
            var handler = handlers.FirstOrDefault(h => string.Equals(h.Kind, arrival.Intent.Kind, StringComparison.Ordinal));
            if (addressed && handler is not null)
            {
                try
                {
                    await handler.HandleAsync(arrival.Intent, arrival.Origin, ct).ConfigureAwait(false);
                    applied++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A poison intent is logged and passed over so it cannot stall the ones behind it.
                    logger.LogWarning(ex, "Sync intent {Kind} #{Seq} from {Origin} failed and was skipped",
                        arrival.Intent.Kind, arrival.Seq, arrival.Origin);
                }
            }

            cursor ??= db.SyncCursors.Add(new SyncCursorEntity { Origin = CursorOrigin }).Entity;
            cursor.Offset = arrival.Seq;
            cursor.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        return applied;
    }
}
