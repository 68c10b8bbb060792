namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// The one execution path every outbound business object takes: resolves the peer identity
/// from the trust store (TOFU-pinned — a fingerprint change blocks the send, never silently
/// swaps keys), builds and signs a <see cref="Envelope.FederationEnvelope"/>, and delivers it
/// over the relay transport. Returns the envelope id so callers can observe/report delivery.
/// </summary>
public interface IFederationSender
{
   /// <summary>
   /// Returns the envelope id; failures in trust resolution or signing abort the send.
   /// </summary>
   Task<string> SendAsync(string toFingerprint, ValraVan.Federation.FederatedObjectType type,
      byte[] body, CancellationToken ct = default);
}
