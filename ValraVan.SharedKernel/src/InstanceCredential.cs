/*
 * Issues and checks compact bearer tickets that bind a fingerprint to an audience and an expiry
 * time. Issue builds a binary payload with Payload and appends an HMAC-SHA256 of it under the
 * issuer key. TryRead parses that same layout back from Base64. It checks the lengths, then the
 * MAC, then expiry and audience, and only then returns the fingerprint.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ValraVan.SharedKernel;

/// <summary>
/// Instance credentials: signed, expiring tickets bound to an audience.
/// Authenticates WHO a client is, not what the service may do.
/// </summary>
public static class InstanceCredential
{
    /// <summary>
    /// Written as byte 0 of every token. TryRead rejects any other value, so changing it
    /// invalidates every ticket already issued.
    /// </summary>
    private const byte Version = 2;
    private const int MacLength = 32;

    public static string Issue(byte[] issuerKey, string audience, string fingerprint, DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(issuerKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);

        var body = Payload(audience, fingerprint, expiresAt);
        // The token is the payload followed by the MAC. With audience "api" and fingerprint "ab"
        // the payload is 1+8+2+3+2+2 = 18 bytes, so 50 bytes go into Base64.
        var mac = HMACSHA256.HashData(issuerKey, body);
        var token = new byte[body.Length + mac.Length];
        body.CopyTo(token, 0);
        mac.CopyTo(token, body.Length);
        return Convert.ToBase64String(token);
    }

    public static bool TryRead(byte[] issuerKey, string audience, string token, DateTimeOffset now, out string fingerprint)
    {
        fingerprint = string.Empty;
        if (issuerKey == null || issuerKey.Length == 0 || string.IsNullOrWhiteSpace(token)) return false;

        byte[] all;
        try { all = Convert.FromBase64String(token); }
        catch (FormatException) { return false; }

        ushort audienceLength, fingerprintLength;
        // The smallest possible token is 45 bytes, with both strings empty, which guarantees the
        // audience length at offset 9 can be read.
        if (all.Length < sizeof(byte) + sizeof(long) + 2 + 2 + MacLength) return false;
        if (all[0] != Version) return false;
        audienceLength = BinaryPrimitives.ReadUInt16BigEndian(all.AsSpan(9));
        // Checks that the fingerprint length field at offset 11+audienceLength lies inside the
        // buffer before reading it.
        if (all.Length < 1 + 8 + 2 + audienceLength + 2 + MacLength) return false;
        fingerprintLength = BinaryPrimitives.ReadUInt16BigEndian(all.AsSpan(11 + audienceLength));

        var payloadLength = 1 + 8 + 2 + audienceLength + 2 + fingerprintLength;
        // The total must match exactly, so extra or missing bytes are rejected.
        if (all.Length != payloadLength + MacLength) return false;
        var signed = all.AsSpan(0, payloadLength);
        var expected = HMACSHA256.HashData(issuerKey, signed.ToArray());
        // The MAC is verified before any payload field is trusted. FixedTimeEquals takes the same
        // time wherever the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(expected, all.AsSpan(payloadLength))) return false;

        var expiresUnix = BinaryPrimitives.ReadInt64BigEndian(all.AsSpan(1));
        // Precision is whole seconds. A ticket whose expiry equals now is already expired.
        if (DateTimeOffset.FromUnixTimeSeconds(expiresUnix) <= now) return false;

        if (!string.Equals(Encoding.UTF8.GetString(signed.Slice(11, audienceLength)), audience, StringComparison.Ordinal)) return false;

        fingerprint = Encoding.UTF8.GetString(signed.Slice(11 + audienceLength + 2, fingerprintLength));
        return fingerprint.Length > 0;
    }

    private static byte[] Payload(string audience, string fingerprint, DateTimeOffset expiresAt)
    {
        var audienceBytes = Encoding.UTF8.GetBytes(audience);
        var fingerprintBytes = Encoding.UTF8.GetBytes(fingerprint);
        // The limit is 65535 UTF-8 bytes, not characters, because each length is stored in two
        // bytes.
        if (audienceBytes.Length > ushort.MaxValue || fingerprintBytes.Length > ushort.MaxValue)
            throw new ArgumentException("That name is too long to encode.", nameof(fingerprint));
        var payload = new byte[1 + 8 + 2 + audienceBytes.Length + 2 + fingerprintBytes.Length];
        payload[0] = Version;
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1), expiresAt.ToUnixTimeSeconds());
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(9), (ushort)audienceBytes.Length);
        audienceBytes.CopyTo(payload, 11);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(11 + audienceBytes.Length), (ushort)fingerprintBytes.Length);
        // The fingerprint starts at 13+audienceLength, right after its own 2-byte length field.
        fingerprintBytes.CopyTo(payload, 13 + audienceBytes.Length);
        return payload;
    }
}
