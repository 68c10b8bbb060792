namespace Dispatch.IO;

/// <summary>
/// Cross-node pub/sub channel carrying opaque message envelopes between hosts.
/// </summary>
public interface IBackplane : IAsyncDisposable
{
    /// <summary>Publishes one envelope to every current subscriber of <paramref name="channel"/>.</summary>
    Task PublishAsync(string channel, ReadOnlyMemory<byte> envelope, CancellationToken ct);

    /// <summary>Yields the envelopes published to <paramref name="channel"/> until <paramref name="ct"/> is cancelled.</summary>
    IAsyncEnumerable<ReadOnlyMemory<byte>> SubscribeAsync(string channel, CancellationToken ct);

    /// <summary>Returns <c>true</c> when the backplane is reachable; never throws for an unreachable one.</summary>
    Task<bool> ProbeAsync(CancellationToken ct);
}
