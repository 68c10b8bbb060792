/*
 * Scopes secret reads so that one plugin can only reach secrets under its own prefix. The
 * constructor checks the plugin key and builds the prefix "plugins/{key}/" once, and each read
 * checks the name against the same single-segment pattern before prefixing it and forwarding it to
 * the inner provider.
 */
using System.Text.RegularExpressions;
using ValraVan.Configuration.Abstractions;

namespace ValraVan.Plugin.Host.Secrets;

/// <summary>
/// Per-plugin scoped secret reader. Prefixes every secret name with
/// "plugins/{pluginKey}/" so plugins always use plugin-relative names. Validates secret names
/// to prevent path traversal.
/// </summary>
public sealed class PluginSecretProvider : IPluginSecretProvider
{
    /// <summary>
    /// The anchored pattern accepts one segment that starts with a letter or digit, so names such
    /// as "../x", ".hidden" or "a/b" are rejected while "db.conn-1" passes.
    /// </summary>
    private static readonly Regex s_safeSegment =
        new("^[a-zA-Z0-9][a-zA-Z0-9._-]*$", RegexOptions.Compiled);

    private readonly ISecretProvider _inner;
    private readonly string _pathPrefix;

    public PluginSecretProvider(ISecretProvider inner, string pluginKey)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentNullException.ThrowIfNull(pluginKey);

        if (!s_safeSegment.IsMatch(pluginKey))
            throw new ArgumentException(
                $"Invalid plugin key for secret path: '{pluginKey}'. Must match [a-zA-Z0-9][a-zA-Z0-9._-]*",
                nameof(pluginKey));

        // For example, the key "billing" gives "plugins/billing/", so the secret "apiKey" is
        // looked up as "plugins/billing/apiKey".
        _pathPrefix = $"plugins/{pluginKey}/";
    }

    public Task<T?> GetSecretAsync<T>(string secretName, CancellationToken ct = default) where T : class
    {
        // Validation runs before the call is forwarded, so an invalid name throws synchronously
        // instead of faulting the returned task.
        ValidateSecretName(secretName);
        return _inner.GetSecretAsync<T>($"{_pathPrefix}{secretName}", ct);
    }

    public Task<bool> ExistsAsync(string secretName, CancellationToken ct = default)
    {
        ValidateSecretName(secretName);
        return _inner.ExistsAsync($"{_pathPrefix}{secretName}", ct);
    }

    private static void ValidateSecretName(string secretName)
    {
        ArgumentNullException.ThrowIfNull(secretName);
        if (!s_safeSegment.IsMatch(secretName))
            throw new ArgumentException(
                $"Invalid secret name: '{secretName}'. Must be a safe path segment matching [a-zA-Z0-9][a-zA-Z0-9._-]*",
                nameof(secretName));
    }
}
