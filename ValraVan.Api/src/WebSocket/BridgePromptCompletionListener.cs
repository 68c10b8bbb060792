using Dispatch.IO;
using ValraVan.Application.Abstractions;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Completes pending bridge prompts: every <see cref="PromptCompleted"/> on the bus whose request
/// id a <see cref="BridgePromptCorrelator"/> waits for is handed to it. Each node subscribes on its
/// own, so the node whose provider waits sees the answer wherever the bridge reported it.
/// </summary>
public sealed class BridgePromptCompletionListener(
    IEventBus bus, BridgePromptCorrelator correlator, ILogger<BridgePromptCompletionListener> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var subscription = await bus.SubscribeAsync<PromptCompleted>(
            (completed, _) =>
            {
                if (completed.RequestId is { Length: > 0 } requestId
                    && correlator.TryComplete(requestId, new BridgePromptCompletion(completed.Status, completed.Text, completed.Error)))
                {
                    logger.LogDebug("Bridge prompt {RequestId} completed with {Status}", requestId, completed.Status);
                }

                return Task.CompletedTask;
            },
            new SubscriptionOptions { RoutingKey = "prompt-completed", PrefetchCount = 4 },
            stoppingToken).ConfigureAwait(false);

        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
