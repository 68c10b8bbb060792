using System.Security.Cryptography;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Computes and verifies file hashes for plugin tamper detection.
/// </summary>
public static class HashVerifier
{
    /// <summary>
    /// Computes SHA-256 hash of a file.
    /// </summary>
    public static string ComputeHash(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Cannot compute hash — file not found: {filePath}", filePath);

        // The file is hashed as a stream, so large plugins are not read into memory at once.
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Verifies that a file's hash matches the expected value.
    /// </summary>
    /// <param name="filePath">Path to the file</param>
    /// <param name="expected">Expected hash from manifest</param>
    /// <returns>True if hash matches</returns>
    public static bool Verify(string filePath, ManifestHash expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // An unsupported algorithm throws instead of returning false, so callers see a
        // configuration error distinct from a mismatch.
        if (!string.Equals(expected.Algorithm, "sha256", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                $"Unsupported hash algorithm '{expected.Algorithm}'. Only 'sha256' is supported.", 
                nameof(expected));

        var actualHashString = ComputeHash(filePath);
        var actualHash = Convert.FromHexString(actualHashString);
        
        try 
        {
            var expectedHash = Convert.FromHexString(expected.Value);
            // FixedTimeEquals returns false for arrays of different length, so a truncated
            // expected value is a mismatch, not an exception.
            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
        }
        catch (FormatException)
        {
            // A non-hex or odd-length expected value counts as a mismatch.
            return false;
        }
    }
}
