using Microsoft.AspNetCore.SignalR.Client;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// Reconnect policy that waits the same delay before every attempt and never gives up.
/// </summary>
public sealed class ConstantRetryPolicy(TimeSpan delay) : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext) => delay;
}
