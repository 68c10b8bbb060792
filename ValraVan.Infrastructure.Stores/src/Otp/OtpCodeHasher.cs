using System.Security.Cryptography;
using System.Text;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Otp;

/// <summary>Configuration for <see cref="OtpCodeHasher"/>.</summary>
public sealed class OtpHasherOptions
{
    /// <summary>
    /// Server-side pepper combined with each code before SHA-256. Empty →
    /// the hasher falls back to plain SHA-256 (warned at construction). Set
    /// to a 32+ char random string in production to close the 6-digit
    /// codespace offline-brute-force gap on a Redis snapshot leak.
    /// </summary>
    public string Pepper { get; set; } = string.Empty;
}

/// <summary>
/// HMAC-SHA256 (with always-on challengeId binding) hash for OTP codes,
/// used by <see cref="RedisOtpChallengeStore"/>. The HMAC key is the
/// configured pepper when set; otherwise it falls back to plain SHA-256,
/// with the fallback warned at construction. The message is
/// <c>"{challengeId}:{code}"</c>.
/// </summary>
public sealed class OtpCodeHasher : IOtpCodeHasher
{
    private readonly byte[]? _pepperKey;
    private readonly bool _hasPepper;

    public OtpCodeHasher(IOptions<OtpHasherOptions> options, ILogger<OtpCodeHasher> logger)
    {
        var pepper = options.Value.Pepper;
        // Only null or empty counts as unset; a whitespace-only pepper is still used as a real
        // key.
        if (string.IsNullOrEmpty(pepper))
        {
            _hasPepper = false;
            _pepperKey = null;
            logger.LogWarning(
                "Plugins:Otp:Pepper is not set — falling back to plain SHA-256 of the code. Set the pepper to a 32+ char random string so a Redis snapshot leak can't be brute-forced via a rainbow table on the 6-digit codespace.");
        }
        else
        {
            // Derive a fixed 32-byte HMAC key from the (arbitrary string) pepper.
            _pepperKey = SHA256.HashData(Encoding.UTF8.GetBytes(pepper));
            _hasPepper = true;
        }
    }

    public string Hash(string challengeId, string code)
    {
        // Hashing with the challenge id included means a single code hashes differently for each
        // challenge, so stored hashes can't be compared or reused across challenges.
        var canonical = Encoding.UTF8.GetBytes(challengeId + ":" + code);
        var digest = _hasPepper
            ? HMACSHA256.HashData(_pepperKey!, canonical)
            : SHA256.HashData(canonical);
        // The output is lowercase hex, 64 characters either way. Creators must store CodeHash in
        // this exact form, because the script compares strings.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
