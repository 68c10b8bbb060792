using System.Buffers.Text;
using System.Text.Json;

namespace ValraVan.Federation;

/// <summary>
/// A key's own history, walked back to the anchor the recipient already trusts.
/// </summary>
/// <remarks>
/// This is what makes rotation survive a recipient that missed it. Asked by a peer, a node does not
/// say only what its current key is — the peer has no way to act on that, because the contract it
/// holds is saved under the previous fingerprint. It says what the key used to be, so the peer's own
/// cache of current keys can be carried forward instead of discarded.
///
/// Nothing here asserts trust. Trust is established only by walking the documents forward from the
/// anchor, each signed by the one before it. A chain is a CLAIM about who signed whom, checked against
/// the signatures themselves — so a node claiming to hold a chain it was not given simply cannot
/// produce one that verifies.
/// </remarks>
public sealed class VerifiedChain
{
    private readonly IReadOnlyList<FederationIdentity> _documents;

    /// <summary>
    /// The only constructor is private and is reached only from a successful TryVerify. Every
    /// instance has therefore passed verification and holds at least one document, so Anchor and
    /// Current never index an empty list.
    /// </summary>
    private VerifiedChain(IReadOnlyList<FederationIdentity> documents) => _documents = documents;

    /// <summary>The key the walk started from, and the only one trusted without proof.</summary>
    public string Anchor => _documents[0].Fingerprint;

    /// <summary>The last document — the key in force at the moment the chain was looked at.</summary>
    public FederationIdentity Current => _documents[^1];

    /// <summary>Every key the chain passed through, anchor first.</summary>
    public IReadOnlyList<FederationIdentity> Documents => _documents;

    /// <summary>
    /// Walks a key's documents forward from the anchor, verifying each against the one before it.
    /// Returns null when the chain is sound; otherwise a reason and nothing else, because a partly
    /// trusted chain is no better than an untrusted one and must not be used as though it were.
    /// </summary>
    /// <remarks>
    /// The first document is the anchor and is verified against itself — it is only honoured at all
    /// because the caller already trusts that fingerprint, and only if it really is a valid
    /// self-signed first generation. Everything after it has to be reached through a real signature.
    /// </remarks>
    public static string? TryVerify(IReadOnlyList<FederationIdentity> documents, string anchor, out VerifiedChain? chain)
    {
        // The out value is cleared first, so every early return leaves the caller without a chain.
        chain = null;
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentException.ThrowIfNullOrWhiteSpace(anchor);

        if (documents.Count == 0)
        {
            return "A chain needs at least the anchor.";
        }

        // The anchor match comes before VerifySelf. Otherwise a perfectly valid self-signed first
        // generation that the caller never trusted would be accepted as the start of the chain.
        if (!KeyFingerprint.Equal(documents[0].Fingerprint, anchor))
        {
            return $"The chain starts at {documents[0].Fingerprint}, not at the anchor {anchor}.";
        }

        string? anchorProblem = documents[0].VerifySelf();
        if (anchorProblem != null)
        {
            return "The anchor is not usable: " + anchorProblem;
        }

        for (int i = 1; i < documents.Count; i++)
        {
            // Each document is checked only against the one directly before it. A missing
            // generation or a swapped order therefore breaks the walk at that point, rather than
            // being skipped over.
            string? problem = documents[i].Verify(documents[i - 1]);
            if (problem != null)
            {
                // This reports the document's own Generation value, not its position in the list.
                return $"Generation {documents[i].Generation} does not follow: {problem}";
            }
        }

        chain = new VerifiedChain(documents);
        return null;
    }

    /// <summary>Whether a fingerprint is one of the keys this chain passed through.</summary>
    public bool Contains(string fingerprint) =>
        _documents.Any(x => KeyFingerprint.Equal(x.Fingerprint, fingerprint));

    /// <summary>
    /// Whether a key presented over a link is one the chain recognises. The check for a peer that
    /// cannot be reached: its current key is not in anyone's cache, but a node that once trusted its
    /// original key can still trace it forward and see that the two are the same key.
    /// </summary>
    public string? Recognises(FederationIdentity presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        // Any generation in the chain is recognised here, not only the current one. Use IsCurrent
        // to tell an old key from the one now in force.
        return Contains(presented.Fingerprint)
            ? null
            : presented.Fingerprint + " is not a key of the chain anchored at " + Anchor + ". A known peer presenting an unreachable key is either compromised or being impersonated.";
    }

    /// <summary>
    /// Whether a fingerprint is the key currently in force. Following a chain ends here: once the key a
    /// contract was saved under is no longer the current one, a node may re-authenticate the peer with
    /// the current key it was handed — but it must not replace that contract, because the one the peer
    /// signed against differs and can no longer be reproduced.
    /// </summary>
    public bool IsCurrent(string fingerprint) => KeyFingerprint.Equal(Current.Fingerprint, fingerprint);

    /// <summary>
    /// Whether a revocation is one a chain supports. A key revokes itself, or is revoked by one of its
    /// own later generations — never by an earlier one, since an earlier generation could then revoke
    /// all of history. Carrying a revocation through a walk is what makes it possible to refuse to
    /// re-anchor a key that has since been revoked without that re-anchor having to name the revocation.
    /// </summary>
    public string? Authorises(KeyRevocation revocation)
    {
        ArgumentNullException.ThrowIfNull(revocation);

        // The revoked key has to belong to this chain before anything else is judged.
        FederationIdentity? revoked = Find(revocation.Fingerprint);
        if (revoked == null)
        {
            return revocation.Fingerprint + " is not a key of this chain.";
        }
        // A self-revocation is accepted as soon as the revoked key is known to the chain. The
        // signer is never looked up, so this check has to stay after the membership test above.
        if (revocation.IsSelfRevocation)
        {
            return null;
        }

        FederationIdentity? revoker = Find(revocation.SignedByFingerprint);
        if (revoker == null)
        {
            return revocation.SignedByFingerprint + " is not a key of this chain, so it cannot revoke one.";
        }
        // Equal generations are refused as well as earlier ones, so a revocation passes only when
        // the revoker sits strictly later in the chain than the key it revokes. For example,
        // generation 3 may revoke generation 1, but generation 1 may not revoke 3, and 2 may not
        // revoke 2.
        return revoker.Generation <= revoked.Generation
            ? $"Generation {revoker.Generation} cannot revoke generation {revoked.Generation}. Only " +
              "a later generation may."
            : null;
    }

    /// <summary>
    /// If two documents ever share a fingerprint, the earliest one wins.
    /// </summary>
    private FederationIdentity? Find(string fingerprint) =>
        _documents.FirstOrDefault(x => KeyFingerprint.Equal(x.Fingerprint, fingerprint));
}

/// <summary>
/// Which way a message travels on a contract's channel.
/// </summary>
/// <remarks>
/// Two sequences, not one: A and B both have to be able to send first with no coordination, and a
/// single shared counter could never let both of them. The direction is carried on every message so a
/// stored-and-replayed message is caught even though its sequence never moved.
/// </remarks>
public enum ContractDirection
{
    /// <summary>From the party named first in the contract, to the party named second.</summary>
    AToB,

    /// <summary>From the party named second, to the party named first.</summary>
    BToA,
}
