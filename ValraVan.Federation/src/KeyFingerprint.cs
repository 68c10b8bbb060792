/*
 * Hashes a public key, together with its algorithm name and a fixed domain string, into a prefixed
 * base64url SHA-256 fingerprint, compares fingerprints in constant time, and groups them for
 * display.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ValraVan.Federation;

public static class KeyFingerprint
{
    public const string Prefix = "gfk1:";
    private const string Domain = "valravan.federation.key.v1";

    public static string Of(string algorithm, ReadOnlySpan<byte> publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithm);
        if (publicKey.IsEmpty) throw new ArgumentException("A public key cannot be empty.", nameof(publicKey));
        // The algorithm name is hashed with the key, so the same key bytes under a different
        // algorithm give a different fingerprint.
        byte[] canonical = new CanonicalBytes().Add(Domain).Add(algorithm).Add(publicKey).ToArray();
        return Prefix + Base64Url.EncodeToString(SHA256.HashData(canonical));
    }

    public static bool Equal(string? left, string? right)
    {
        // This returns false even when both sides are null.
        if (left is null || right is null) return false;
        byte[] a = Encoding.UTF8.GetBytes(left);
        byte[] b = Encoding.UTF8.GetBytes(right);
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Four base64url characters per group for out-of-band comparison.</summary>
    public static string ToReadable(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        string body = fingerprint.StartsWith(Prefix, StringComparison.Ordinal) ? fingerprint[Prefix.Length..] : fingerprint;
        // An unpadded SHA-256 body is 43 characters, so (43+3)/4 gives 11 groups, and the last
        // group holds 3 characters.
        return string.Join(' ', Enumerable.Range(0, (body.Length + 3) / 4).Select(i => body.Substring(i * 4, Math.Min(4, body.Length - i * 4))));
    }
}
