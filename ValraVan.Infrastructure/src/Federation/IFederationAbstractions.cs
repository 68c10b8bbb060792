using ValraVan.Federation;

namespace ValraVan.Infrastructure.Federation;

public interface IFederationIdentityProvider
{
   Task<IdentityKeyPair> GetAsync(CancellationToken ct = default);
}

public interface IFederationPeerStore
{
   /// <summary>
   /// Lookups are keyed by fingerprint; a null result means the fingerprint is not trusted.
   /// </summary>
   Task<byte[]?> ResolveSigningKeyAsync(string fingerprint, CancellationToken ct = default);
   Task<FederationIdentity?> ResolveIdentityAsync(string fingerprint, CancellationToken ct = default);
   Task<IReadOnlyList<FederationPeerSummary>> ListAsync(CancellationToken ct = default);
   /// <summary>
   /// Returns null once trusted, or the reason the identity was refused; an optional label may be set.
   /// </summary>
   Task<string?> TrustAsync(FederationIdentity identity, string? label = null, CancellationToken ct = default);
   /// <summary>
   /// Returns false when there is nothing to revoke for that fingerprint.
   /// </summary>
   Task<bool> RevokeAsync(string fingerprint, string reason, CancellationToken ct = default);
}

public interface IRelayClient
{
   /// <summary>
   /// Sends a framed payload to one peer; returns null when the relay took it, else the refusal.
   /// </summary>
   Task<string?> DeliverAsync(string toFingerprint, byte[] framed, CancellationToken ct);
   Task<IReadOnlyList<byte[]>> CollectAsync(string forFingerprint, CancellationToken ct);
}

public interface IServerJoinService
{
   Task<JoinOutcome> JoinAsync(string serverUrl, string joinCode, CancellationToken ct = default);
}
