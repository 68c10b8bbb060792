/*
 * Runs a background loop that long-polls the hub and calls Signal on the shared SyncWakeup
 * whenever the hub answers with a success status, so whatever waits on that wakeup runs early.
 * Options are read again on every pass, so a configuration change takes effect on the next
 * iteration. An unconfigured listener, a thrown error and a non-success answer each wait the
 * 30-second backoff. A success waits one second before the next listen.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Listens for the hub's "new intents" push: a long-poll <c>GET {BaseUrl}/api/sync/wait</c> that
/// answers when there is something to pull, which wakes <see cref="SyncPullService"/> at once instead
/// of at its next interval. A failed listen backs off before trying again.
/// </summary>
public sealed class SyncPushListener(
    IHttpClientFactory http,
    SyncWakeup wakeup,
    IOptionsMonitor<SyncPullOptions> options,
    ILogger<SyncPushListener> logger) : BackgroundService
{
    /// <summary>
    /// Shared pause for the unconfigured, error and non-success paths; cancelling the stopping
    /// token ends any of these waits early.
    /// </summary>
    private static readonly TimeSpan Backoff = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var opts = options.CurrentValue;
            try
            {
                if (!opts.IsConfigured)
                {
                    await Task.Delay(Backoff, stoppingToken).ConfigureAwait(false);
                    continue;
                }

                using var client = http.CreateClient("SyncPullService");
                // The wait request can stay open indefinitely, so the client's default timeout is
                // lifted and only the stopping token ends it.
                client.Timeout = Timeout.InfiniteTimeSpan;
                // Origin is escaped into the query string, and a null Origin sends an empty value;
                // the null-forgiving BaseUrl relies on IsConfigured having been true.
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{opts.BaseUrl!.TrimEnd('/')}/api/sync/wait?origin={Uri.EscapeDataString(opts.Origin ?? string.Empty)}");
                if (!string.IsNullOrWhiteSpace(opts.Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.Token);

                using var response = await client.SendAsync(request, stoppingToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) wakeup.Signal();
                // The one-second pause after a success keeps a hub that answers at once from being
                // polled in a tight loop.
                await Task.Delay(response.IsSuccessStatusCode ? TimeSpan.FromSeconds(1) : Backoff, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by shutdown ends the loop; an
                // OperationCanceledException while the token is still live falls to the general
                // handler and is retried.
                return;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "The sync push listen failed; retrying after a pause");
                // The backoff is itself cancellable, so a shutdown during the pause returns
                // instead of throwing out of ExecuteAsync.
                try { await Task.Delay(Backoff, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
