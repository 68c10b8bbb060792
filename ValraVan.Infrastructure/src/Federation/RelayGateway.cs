using Dispatch.IO;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Hands federation traffic to the relay — a forwarder, not a delivery.
/// </summary>
/// <remarks>
/// <para>
/// The envelope goes to the relay and comes out identical at the far end.
/// <c>ToFingerprint</c> is already on the cleartext header, so the relay reads
/// it to route and has nothing more to learn than the network does.
/// </para>
/// </remarks>
public sealed partial class RelayGateway(
    IRelayClient relay,
    ILogger<RelayGateway> logger) : IGateway<FederationDispatch>
{
    /// <summary>
    /// Carries one dispatch to the relay.
    /// </summary>
    /// <exception cref="FederationDeliveryException">
    /// The relay refused. A gateway that swallows a refusal loses the message without
    /// trace, so the caller has to retry or dead-letter on its own.
    /// </exception>
    public async Task RouteAsync(FederationDispatch message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        string? refusal = await relay
            .DeliverAsync(message.ToFingerprint, message.Framed, ct)
            .ConfigureAwait(false);

        // Null from DeliverAsync means accepted; any string is the refusal text.
        if (refusal is not null)
        {
            // Thrown rather than logged, so the caller can retry or dead-letter the dispatch.
            throw new FederationDeliveryException(refusal);
        }

        // Logged only after the relay accepted the message.
        LogDelivered(message.ToFingerprint, message.Framed.Length);
    }

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Federation message accepted by the relay for {ToFingerprint} ({Bytes} bytes)")]
    private partial void LogDelivered(string toFingerprint, int bytes);
}
