namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// The one execution path every outbound business object takes: resolves the peer identity
/// from the trust store (TOFU-pinned — a fingerprint change blocks the send, never silently
/// swaps keys), builds and signs a <see cref="Envelope.FederationEnvelope"/>, and delivers it
/// over the relay transport. Returns null once queued, or the reason it was not sent.
/// </summary>
public interface IFederationSender
{
   /// <summary>
   /// Returns null once queued, or the reason nothing was sent (an unknown peer).
   /// </summary>
   Task<string?> SendAsync(string toFingerprint, ValraVan.Federation.FederatedObjectType type,
      byte[] body, CancellationToken ct = default);
}
