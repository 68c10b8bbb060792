namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// A federation peer (an equal ValraVan instance) as recorded by this deployment: its identity
/// document, signature key, fingerprint and trust verdict. The TOFU verdict is established by pinning
/// the fingerprint over an out-of-band channel — the verifier supplies that fingerprint; the identity
/// document itself carries no self-vouched proof.
/// </summary>
public class FederationPeerEntity
{
    /// <summary>Fingerprint of the signature key (lower-case SHA-256 hex) — primary key.</summary>
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>The serialized <c>FederationIdentityDocument</c> (a beacon guest's document is a stub).</summary>
    public byte[] IdentityDocument { get; set; } = Array.Empty<byte>();

    /// <summary>The peer's public <c>ISignatureKeyPair.PublicKeyMaterial</c>.</summary>
    public byte[] SignaturePublicKey { get; set; } = Array.Empty<byte>();

    /// <summary>True when the fingerprint was pinned over an out-of-band channel.</summary>
    public bool IsTrusted { get; set; } = true;

    /// <summary>When trust was established.</summary>
    public DateTime TrustedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Generation of this peer's signing key — from its <c>ISodalCellCertificate</c> (1.4, D4). Advances
    /// on rotation.
    /// </summary>
    public int Generation { get; set; }

    /// <summary>Human-set alias; attached by a split-horizon <c>ValraVan:DirectoryGateway</c> from its <c>peers.conf</c>, or kept across a re-pin without one. Null on the common case.</summary>
    public string? Label { get; set; }

    /// <summary>
    /// Why this peer was revoked (1.4, DR #6) — carried on the peer record, so a revocation replicates and
    /// still explains itself where no one was present to record a reason. Null on every unrevoked peer.
    /// </summary>
    public string? RevokedReason { get; set; }

    /// <summary>When this peer was revoked (1.4, DR #6); null on every unrevoked peer.</summary>
    public DateTime? RevokedAt { get; set; }
}
