using ValraVan.Configuration.Abstractions;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Parses Vault secret paths in the format "path/to/secret/key" into their constituent
/// path and key components.
/// </summary>
internal static class VaultSecretPathParser
{
    /// <summary>
    /// Splits a secret path into its path and key components.
    /// </summary>
    /// <param name="path">Path in format "path/to/secret/key"</param>
    /// <returns>Tuple of (path, key) where path is the secret path and key is the key within that secret</returns>
    public static (string Path, string? Key) Split(string path)
    {
        // Empty segments are dropped, so "/a//b/" splits the same way as "a/b".
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            // A single segment such as "a" gives (a, null), with no key.
            return (path.TrimStart('/'), null);
        }

        // For "app/db/password" the result is (app/db, password); the last segment is always the
        // key name.
        var key = segments[^1];
        var mountPath = string.Join('/', segments[..^1]);
        return (mountPath, key);
    }

    /// <summary>
    /// Parses the path and throws ConfigurationException if the format is invalid.
    /// </summary>
    /// <param name="path">Path to parse</param>
    /// <returns>Tuple of (secretPath, keyName) after validating the format</returns>
    /// <exception cref="ConfigurationException">Thrown when path doesn't contain a key</exception>
    public static (string SecretPath, string KeyName) ParseRequired(string path)
    {
        var (secretPath, keyName) = Split(path);
        if (keyName is null)
        {
            // Rejecting a path without a key here means it fails before any Vault call is made or
            // retried.
            throw new ConfigurationException($"Invalid Vault path format: {path}. Expected format: 'path/to/secret/key'");
        }
        return (secretPath, keyName);
    }
}
