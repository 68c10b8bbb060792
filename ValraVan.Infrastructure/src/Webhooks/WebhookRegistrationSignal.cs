/*
 * Merges change notifications into at most one pending wake-up for a single waiting reader.
 */
using System.Threading.Channels;
using ValraVan.Application.Abstractions.Webhooks;

namespace ValraVan.Infrastructure.Webhooks;

public sealed class WebhookRegistrationSignal : IWebhookRegistrationSignal
{
    private readonly Channel<byte> _latch = Channel.CreateBounded<byte>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true,
    });

    /// <summary>
    /// Writes beyond the one buffered item are dropped, so repeated Changed calls before WaitAsync
    /// yield a single wake-up.
    /// </summary>
    public void Changed() => _latch.Writer.TryWrite(0);

    public async Task WaitAsync(CancellationToken ct)
        => await _latch.Reader.ReadAsync(ct).ConfigureAwait(false);
}
