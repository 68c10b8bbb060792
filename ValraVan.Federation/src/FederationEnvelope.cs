using System;
using System.Buffers.Binary;

namespace ValraVan.Federation;

/// <summary>
/// What one organization officially says to another, sealed so that it still
/// means that when it sits on a disk ten years from now.
///
/// <para>
/// A message does not merely carry a signature. It names the algorithm that
/// made it.
/// </para>
///
/// <para>
/// The signature itself is deliberately not inside. <see cref="Frame"/> adds
/// the signature, and <c>SignedBytes</c> is only what was put under it. One
/// envelope can therefore be written down both ways: complete, and complete
/// but not yet signed.
/// </para>
/// </summary>
/// <remarks>
/// Constructed in order, because the signature covers every field. A recipient
/// must <see cref="TryParse">read them back out</see> and verify what it got,
/// never re-serialize what it threw away.
///
/// <para>
/// The ciphertext is the body rather than a wrapping around it, because the
/// envelope must be checkable before it is opened: a message you cannot trust
/// from its header is one you open to find out it is not one you want, and an
/// unsigned payload is read before anyone knows who sent it.
/// </para>
/// </remarks>
public sealed record FederationEnvelope(
    int Version,
    string SignatureAlgorithm,
    string From,
    string To,
    string Kind,
    string ContractId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    byte[] Nonce,
    bool BodyEncrypted,
    string KemAlgorithm,
    byte[]? KemCiphertext,
    byte[]? Iv,
    byte[] Body,
    string? ThreadId = null)
{
    /// <summary>
    /// Written into every header, but TryParse only checks that a version fits in an int. It does
    /// not check that it equals this value.
    /// </summary>
    public const int CurrentVersion = 1;
    public const int NonceLength = 16;

    /// <summary>
    /// Longer would stop being an identifier and become part of every message,
    /// and nothing in a conversation needs more than this.
    /// </summary>
    public const int MaximumThreadLength = 128;

    /// <summary>
    /// Records compare arrays by reference by default. Comparing the canonical signed bytes makes
    /// two envelopes equal exactly when a signature over one would cover the other.
    /// </summary>
    public bool Equals(FederationEnvelope? other)
        => other is not null && SignedBytes().AsSpan().SequenceEqual(other.SignedBytes());

    /// <summary>
    /// Hashes the same bytes Equals compares, so equal envelopes always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(SignedBytes());
        return hash.ToHashCode();
    }

    /// <summary>What the signature covers, and what must be signed rather than re-serialized.</summary>
    public byte[] SignedBytes() => Header().Add(Body).ToArray();

    /// <summary>
    /// The header on its own, for a body too long to hash in one piece.
    /// </summary>
    public byte[] HeaderBytes() => Header().ToArray();

    /// <summary>
    /// The field order here and the read order in TryParse must stay identical. The leading
    /// "envelope" tag keeps these bytes from matching an identity's. A null KemCiphertext or Iv is
    /// written the same as an empty array, so the two sign and compare alike.
    /// </summary>
    private CanonicalBytes Header() => new CanonicalBytes()
        .Add("envelope")
        .Add(Version)
        .Add(SignatureAlgorithm)
        .Add(From)
        .Add(To)
        .Add(Kind)
        .Add(ContractId)
        .Add(IssuedAt)
        .Add(ExpiresAt)
        .Add(Nonce)
        .Add(BodyEncrypted)
        .Add(KemAlgorithm)
        .Add(KemCiphertext is null ? ReadOnlySpan<byte>.Empty : KemCiphertext)
        .Add(Iv is null ? ReadOnlySpan<byte>.Empty : Iv)
        .Add(ThreadId);

    /// <summary>
    /// The whole of what is sent: the signed bytes followed by the signature
    /// that proves them, in a length-prefixed frame.
    /// </summary>
    public byte[] Frame(byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(signature);

        byte[] signed = SignedBytes();
        // Layout is [signed length][signed][signature length][signature], with big-endian
        // four-byte prefixes. For example, 100 signed bytes and a 64-byte signature give 4 + 100 +
        // 4 + 64 = 172 bytes.
        var framed = new byte[sizeof(int) + signed.Length + sizeof(int) + signature.Length];

        BinaryPrimitives.WriteInt32BigEndian(framed, signed.Length);
        signed.CopyTo(framed, sizeof(int));

        BinaryPrimitives.WriteInt32BigEndian(framed.AsSpan(sizeof(int) + signed.Length), signature.Length);
        signature.CopyTo(framed, sizeof(int) + signed.Length + sizeof(int));

        return framed;
    }

    /// <summary>
    /// Reads a frame back apart without interpreting either region.
    ///
    /// <para>
    /// The two lengths come off the wire and each has to be checked against
    /// what is actually left. Getting one wrong does not make this slower or
    /// skip a check, it makes it hand the body to the signature check, and
    /// everything downstream would be working from bytes whose boundaries had
    /// never been established.
    /// </para>
    /// </summary>
    public static bool TrySplit(ReadOnlySpan<byte> framed, out ReadOnlySpan<byte> signedRegion, out ReadOnlySpan<byte> signature)
    {
        signedRegion = default;
        signature = default;

        // Both length prefixes must fit before either can be read, so anything under 8 bytes is
        // rejected.
        if (framed.Length < 2 * sizeof(int))
            return false;

        int signedLength = BinaryPrimitives.ReadInt32BigEndian(framed);

        // Negative as well as too long: a corrupted prefix of 0xFFFFFFF8
        // reads as -8 and would pass the length check on its own.
        if (signedLength < 0 || signedLength > framed.Length - 2 * sizeof(int))
            return false;

        // The check above guarantees at + 4 <= framed.Length - 4, so the second prefix lies wholly
        // inside the frame.
        int at = sizeof(int) + signedLength;
        int signatureLength = BinaryPrimitives.ReadInt32BigEndian(framed[at..]);

        // Exact equality rejects trailing bytes as well as short frames. With a non-negative
        // length the sum can only wrap to a negative number, which never equals a real length.
        if (signatureLength < 0 || framed.Length != at + sizeof(int) + signatureLength)
            return false;

        // Both regions are views into framed, so they are valid only while the caller's buffer is.
        signedRegion = framed.Slice(sizeof(int), signedLength);
        signature = framed.Slice(at + sizeof(int), signatureLength);
        return true;
    }

    /// <summary>
    /// Reads the signed region back apart for a verifier to look at.
    ///
    /// <para>
    /// The bytes still have to match <see cref="SignedBytes"/> or the
    /// signature does not cover them, so nothing read back out can change what
    /// is trusted. An envelope only becomes meaningful once it is checked
    /// against the signature it was read with.
    /// </para>
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> signedRegion, out FederationEnvelope? envelope)
    {
        envelope = null;
        var reader = new CanonicalReader(signedRegion);

        if (!reader.TryReadString(out var name) || name != "envelope")
            return false;
        // Version is carried as a 64-bit integer, so it is range-checked before the cast below.
        if (!reader.TryReadInt64(out var version) || version is < int.MinValue or > int.MaxValue)
            return false;
        // Same order as Header(), with the body last. An empty or over-long thread id is refused.
        // AtEnd rejects trailing bytes, so only one byte string can parse to a given envelope.
        if (!reader.TryReadString(out var signatureAlgorithm)
            || !reader.TryReadString(out var from)
            || !reader.TryReadString(out var to)
            || !reader.TryReadString(out var kind)
            || !reader.TryReadString(out var contractId)
            || !reader.TryReadInstant(out var issuedAt)
            || !reader.TryReadInstant(out var expiresAt)
            || !reader.TryReadBytes(out var nonce)
            || !reader.TryReadBoolean(out var encrypted)
            || !reader.TryReadNullableString(out var kemAlgorithm)
            || !reader.TryReadNullableBytes(out var kemCiphertext, out var kemIsNull)
            || !reader.TryReadNullableBytes(out var iv, out var ivIsNull)
            || !reader.TryReadNullableString(out var threadId)
            || (threadId is { Length: > MaximumThreadLength or 0 })
            || !reader.TryReadBytes(out var body)
            || !reader.AtEnd)
            return false;

        // Every array is copied out, so the envelope does not alias the buffer it was read from.
        envelope = new FederationEnvelope(
            (int)version, signatureAlgorithm, from, to, kind, contractId,
            issuedAt, expiresAt, nonce.ToArray(), encrypted, kemAlgorithm,
            kemIsNull ? null : kemCiphertext.ToArray(),
            ivIsNull ? null : iv.ToArray(),
            body.ToArray(),
            threadId);
        return true;
    }
}
