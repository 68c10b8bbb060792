using System.IO;
using System.Security.Cryptography;

namespace ValraVan.Federation;

/// <summary>
/// The two seeds from which an <see cref="IdentityKeyPair"/> is rebuilt, as they are carried
/// between machines.
/// </summary>
/// <remarks>
/// <para>
/// An identity file holds everything needed to <b>speak</b> as a node - the two private halves
/// of the key. This record is the smallest thing that carries them between machines, and it
/// travels <b>out of band</b>: the material never belongs on the wire.
/// </para>
/// <para>
/// <see cref="Serialize"/> is the <b>unencrypted</b> encoding, so the file is the whole key
/// wherever it is kept.
/// </para>
/// </remarks>
public sealed record IdentitySecrets(byte[] SigningSeed, byte[] KemSeed)
{
    /// <summary>
    /// Four bytes at offset 0. The version and length offsets that follow assume this length.
    /// </summary>
    private static readonly byte[] Magic = "gfid"u8.ToArray();

    /// <summary>
    /// Stored at offset 4. Parse refuses any other value.
    /// </summary>
    private const byte Version = 1;

    // Magic, version, then one length byte per seed.
    private const int HeaderLength = 7;

    /// <summary>Encodes these seeds into a file body.</summary>
    public byte[] Serialize()
    {
        // This check has to run before the casts to byte below. Without it a 256-byte seed would
        // be recorded as length 0.
        if (SigningSeed.Length > byte.MaxValue || KemSeed.Length > byte.MaxValue)
            // Both real seeds are 32 bytes; the single length byte is a format constraint, and breaching it
            // must fail where it happens, not corrupt the file silently.
            throw new InvalidOperationException("A seed longer than 255 bytes cannot be stored.");

        // Two 32-byte seeds give 7 + 32 + 32 = 71 bytes.
        var bytes = new byte[HeaderLength + SigningSeed.Length + KemSeed.Length];

        Magic.CopyTo(bytes, 0);
        bytes[4] = Version;
        bytes[5] = (byte)SigningSeed.Length;
        bytes[6] = (byte)KemSeed.Length;

        SigningSeed.CopyTo(bytes, HeaderLength);
        KemSeed.CopyTo(bytes, HeaderLength + SigningSeed.Length);

        return bytes;
    }

    /// <summary>Reads a file body, rejecting anything that is not one and failing loudly on a damaged one.</summary>
    public static IdentitySecrets Parse(ReadOnlySpan<byte> bytes)
    {
        // The length is checked first so the magic slice and bytes[4..6] are always in range.
        if (bytes.Length < HeaderLength || !bytes[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("This is not a gfs identity key file.");

        if (bytes[4] != Version)
            throw new InvalidDataException(
                $"The identity key file is version {bytes[4]}; this build reads version {Version}.");

        var signingLength = bytes[5];
        var kemLength = bytes[6];

        // The length must match exactly, so trailing bytes count as damage. Each declared length
        // is at most 255, so the sum cannot overflow.
        if (bytes.Length != HeaderLength + signingLength + kemLength)
            throw new InvalidDataException(
                $"The identity key file declares {signingLength}+{kemLength} bytes of key material " +
                $"but is {bytes.Length - HeaderLength} bytes long. It is damaged or truncated.");

        // ToArray copies, so the seeds never alias the caller's buffer.
        return new IdentitySecrets(
            bytes.Slice(HeaderLength, signingLength).ToArray(),
            bytes.Slice(HeaderLength + signingLength, kemLength).ToArray());
    }

    /// <summary>Copies the seeds out of a pair that can export them.</summary>
    public static IdentitySecrets Of(IdentityKeyPair key)
    {
        ArgumentNullException.ThrowIfNull(key);

        var (signing, kem) = key.ExportSeeds();

        return new IdentitySecrets(signing, kem);
    }

    /// <summary>Rebuilds the pair with the given generation and creation instant.</summary>
    public IdentityKeyPair ToKeyPair(int generation, DateTimeOffset createdAt)
        => IdentityKeyPair.Import(SigningSeed, KemSeed, generation, createdAt);

    /// <summary>
    /// Overwrites both seeds in place.
    /// </summary>
    public void Clear()
    {
        // Only the two arrays this record holds are zeroed. The record still refers to them and
        // reads as zeros afterwards.
        CryptographicOperations.ZeroMemory(SigningSeed);
        CryptographicOperations.ZeroMemory(KemSeed);
    }
}
