using Dispatch;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// One sealed message on its way to a peer: the recipient's fingerprint (cleartext, for the relay to
/// route) and the framed envelope. Published by <see cref="FederationSender"/>, carried by <see cref="RelayGateway"/>.
/// </summary>
[Event]
public sealed record FederationDispatch(string ToFingerprint, byte[] Framed);
