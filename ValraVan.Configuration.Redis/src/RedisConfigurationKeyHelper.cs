/*
 * Turns caller keys into Redis keys by joining the configured prefix with a colon, reverses that
 * for keys read back from Redis, and rejects bad keys before they reach Redis. The prefix is read
 * from the shared options on every call.
 */
using System.Text.RegularExpressions;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Handles Redis key building and validation.
/// </summary>
internal sealed partial class RedisConfigurationKeyHelper
{
    private readonly RedisConfigurationStoreOptions _options;

    /// <summary>
    /// \z anchors at the true end of the string, so a trailing newline fails the match, which $
    /// would allow.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9_\-:\.]+\z", RegexOptions.Compiled)]
    private static partial Regex SafeKeyPattern();

    public RedisConfigurationKeyHelper(RedisConfigurationStoreOptions options)
    {
        _options = options;
    }

    /// <summary>
    ///     Builds the full Redis key with optional prefix.
    /// </summary>
    public string BuildKey(string key)
    {
        if (string.IsNullOrEmpty(_options.KeyPrefix))
        {
            return key;
        }
        // With prefix "config", key "feature" becomes "config:feature". An empty prefix leaves
        // keys unchanged.
        return $"{_options.KeyPrefix}:{key}";
    }

    /// <summary>
    ///     Strips the prefix from a full Redis key.
    /// </summary>
    public string StripPrefix(string fullKey)
    {
        // A prefix is removed only when a colon follows it: "config:feature" becomes "feature",
        // while "configx" is returned whole.
        if (!string.IsNullOrEmpty(_options.KeyPrefix) && fullKey.StartsWith(_options.KeyPrefix + ":", StringComparison.Ordinal))
        {
            return fullKey[(_options.KeyPrefix.Length + 1)..];
        }
        return fullKey;
    }

    /// <summary>
    ///     Validates a configuration key.
    /// </summary>
    public void ValidateKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("Key cannot be null or empty", nameof(key));
        }

        // The length limit applies to the key before the prefix is added.
        if (key.Length > _options.MaxKeyLength)
        {
            throw new ArgumentException($"Key exceeds maximum length of {_options.MaxKeyLength}", nameof(key));
        }

        if (!SafeKeyPattern().IsMatch(key))
        {
            throw new ArgumentException(
                "Key contains invalid characters. Only alphanumeric, underscore, hyphen, colon, and dot are allowed.",
                nameof(key));
        }
    }
}
