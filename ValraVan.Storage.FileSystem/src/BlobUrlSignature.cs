using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.FileSystem;

/// <summary>
/// Signs and verifies the presigned URLs of <see cref="FileSystemBlobStore"/>: an HMAC-SHA256 over
/// the verb, bucket, object name and expiry, carried as the <c>op</c>, <c>exp</c> and <c>sig</c>
/// query parameters.
/// </summary>
public sealed class BlobUrlSignature
{
    private const string GetOp = "get";
    private const string PutOp = "put";

    private readonly byte[] _key;

    public BlobUrlSignature(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        _key = key;
    }

    /// <summary>
    /// The signer whose key is held in <paramref name="path"/>; a missing file is created with a
    /// new random key.
    /// </summary>
    public static BlobUrlSignature FromKeyFile(string path)
    {
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            try
            {
                using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                output.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another store created it first; its key is used.
            }
        }

        return new BlobUrlSignature(File.ReadAllBytes(path));
    }

    /// <summary>The verb a URL's <c>op</c> value names, or null when absent or unknown.</summary>
    public static PresignedUrlType? VerbOf(string? op) => op switch
    {
        GetOp => PresignedUrlType.Get,
        PutOp => PresignedUrlType.Put,
        _ => null
    };

    /// <summary>The query string (starting with '?') that authorises <paramref name="verb"/> until <paramref name="expires"/>.</summary>
    public string Sign(string bucketName, string objectName, PresignedUrlType verb, DateTimeOffset expires)
    {
        var op = OpOf(verb);
        var exp = expires.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return $"?op={op}&exp={exp}&sig={Compute(op, bucketName, objectName, exp)}";
    }

    /// <summary>
    /// True when <paramref name="sig"/> was made by this key for the same verb, bucket, object and
    /// expiry, and <paramref name="now"/> is not past the expiry.
    /// </summary>
    public bool IsValid(
        string bucketName,
        string objectName,
        PresignedUrlType verb,
        string? exp,
        string? sig,
        DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(exp) || string.IsNullOrEmpty(sig)
            || !long.TryParse(exp, NumberStyles.None, CultureInfo.InvariantCulture, out var expires)
            || now.ToUnixTimeSeconds() > expires)
        {
            return false;
        }

        var expected = Encoding.ASCII.GetBytes(Compute(OpOf(verb), bucketName, objectName, exp));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(sig));
    }

    private static string OpOf(PresignedUrlType verb) => verb switch
    {
        PresignedUrlType.Get => GetOp,
        PresignedUrlType.Put => PutOp,
        _ => throw new ArgumentOutOfRangeException(nameof(verb), verb, "Unknown presigned URL type.")
    };

    private string Compute(string op, string bucketName, string objectName, string exp)
    {
        var mac = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{op}\n{bucketName}\n{objectName}\n{exp}"));
        // Base64url, so the value needs no escaping in a query string.
        return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
