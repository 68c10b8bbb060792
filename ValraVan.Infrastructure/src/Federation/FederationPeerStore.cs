/*
 * Keeps the pinned identities of federation peers in the FederationPeers table and answers lookups
 * by fingerprint. The two resolve methods read without change tracking and see only rows whose
 * IsTrusted flag is set. TrustAsync writes or updates a row only after the identity passes its own
 * signature check and is not an older generation, and RevokeAsync clears the flag. Each identity
 * is stored as a canonical pair of signed body and detached signature, written by WriteDocument
 * and read back by TryReadDocument, so every resolve parses the identity again together with its
 * signature.
 */
using ValraVan.Federation;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// The pinned server identities of federation peers, kept in the application's own tables.
/// </summary>
public sealed class FederationPeerStore(ValraVanDbContext db) : IFederationPeerStore
{
    /// <inheritdoc />
    public async Task<byte[]?> ResolveSigningKeyAsync(string fingerprint, CancellationToken ct = default)
    {
        // A blank or whitespace fingerprint returns null without querying the database.
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;

        // Only trusted rows match, so a revoked peer's key resolves to null, the same as an
        // unknown fingerprint.
        return await db.FederationPeers.AsNoTracking()
            .Where(p => p.Fingerprint == fingerprint && p.IsTrusted)
            .Select(p => p.SignaturePublicKey)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<FederationIdentity?> ResolveIdentityAsync(string fingerprint, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;

        var stored = await db.FederationPeers.AsNoTracking()
            .Where(p => p.Fingerprint == fingerprint && p.IsTrusted)
            .Select(p => p.IdentityDocument)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // A missing or empty document yields null instead of being handed to the parser.
        if (stored is null or { Length: 0 }) return null;
        // The parsed identity must carry the fingerprint it was looked up by, so a row whose
        // document parses to another fingerprint yields null rather than that other identity.
        return TryReadDocument(stored, out var identity) && identity is not null && identity.Fingerprint == fingerprint
            ? identity
            : null;
    }

    /// <summary>
    /// A signed document is stored whole — the signed blob and the detached signature.
    /// <para>
    /// The signature is stored so that the identity is parsed together with it on every resolve,
    /// not taken on faith from the row.
    /// </para>
    /// </summary>
    private static byte[] WriteDocument(FederationIdentity identity) => new CanonicalBytes()
        .Add(identity.SignedBytes())
        .Add(identity.SelfSignature)
        .ToArray();

    /// <summary>
    /// Reads the two byte fields in the order WriteDocument added them; a failed field or trailing
    /// bytes (AtEnd false) make it return false before FederationIdentity.TryParse runs.
    /// </summary>
    private static bool TryReadDocument(byte[] stored, out FederationIdentity? identity)
    {
        // The out value must be assigned on every path, because the && chain below can stop before
        // TryParse sets it.
        identity = null;
        var reader = new CanonicalReader(stored);
        return reader.TryReadBytes(out var body) && reader.TryReadBytes(out var signature) && reader.AtEnd
            && FederationIdentity.TryParse(body, signature.ToArray(), out identity);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FederationPeerSummary>> ListAsync(CancellationToken ct = default) =>
        await db.FederationPeers.AsNoTracking()
            .OrderByDescending(p => p.IsTrusted)
            .ThenBy(p => p.TrustedAt)
            .Select(p => new FederationPeerSummary(
                p.Fingerprint, p.Label, p.Generation, p.IsTrusted, p.TrustedAt, p.RevokedAt, p.RevokedReason))
            .ToListAsync(ct)
            .ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<string?> TrustAsync(FederationIdentity identity, string? label = null, CancellationToken ct = default)
    {
        // A null identity throws, while every other refusal is returned as a message string.
        ArgumentNullException.ThrowIfNull(identity);

        // An identity that fails its own signature check is refused before anything is stored.
        var problem = identity.VerifySelf();
        // The problem text goes back to the caller unchanged, and nothing is saved.
        if (problem is not null) return problem;

        var fingerprint = identity.Fingerprint;
        // This lookup ignores IsTrusted, so a revoked peer is found and trusted again in its
        // existing row. The query is tracked, which lets SaveChangesAsync persist the property
        // changes below.
        var existing = await db.FederationPeers.FirstOrDefaultAsync(p => p.Fingerprint == fingerprint, ct)
            .ConfigureAwait(false);

        if (existing is not null)
        {
            // An equal generation is accepted and refreshes the row. With stored generation 3, an
            // incoming 3 is written, while an incoming 2 is refused.
            if (identity.Generation < existing.Generation)
                return $"Generation {identity.Generation} is older than the trusted generation {existing.Generation}; a rollback is refused.";

            existing.IdentityDocument = WriteDocument(identity);
            existing.SignaturePublicKey = identity.SignaturePublicKey;
            existing.Generation = identity.Generation;
            // A null label keeps the label already stored.
            existing.Label = label ?? existing.Label;
            // Trusting again clears the revocation fields but leaves TrustedAt as first set, which
            // is the value ListAsync orders by.
            existing.IsTrusted = true;
            existing.RevokedAt = null;
            existing.RevokedReason = null;
        }
        else
        {
            // A new row gets the current UTC time as TrustedAt.
            db.FederationPeers.Add(new FederationPeerEntity
            {
                Fingerprint = fingerprint,
                IdentityDocument = WriteDocument(identity),
                SignaturePublicKey = identity.SignaturePublicKey,
                Generation = identity.Generation,
                Label = label,
                IsTrusted = true,
                TrustedAt = DateTime.UtcNow,
            });
        }

        // One save commits either the update or the insert, and the null return means success.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return null;
    }

    /// <inheritdoc />
    public async Task<bool> RevokeAsync(string fingerprint, string? reason, CancellationToken ct = default)
    {
        // Returns false both for a blank fingerprint and when no trusted row matches, so a second
        // revoke of the same peer returns false.
        if (string.IsNullOrWhiteSpace(fingerprint)) return false;

        var existing = await db.FederationPeers.FirstOrDefaultAsync(p => p.Fingerprint == fingerprint && p.IsTrusted, ct)
            .ConfigureAwait(false);
        if (existing is null) return false;

        // The row is kept rather than deleted, so a later TrustAsync finds it by fingerprint and
        // checks the generation against it.
        existing.IsTrusted = false;
        existing.RevokedAt = DateTime.UtcNow;
        existing.RevokedReason = reason;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }
}
