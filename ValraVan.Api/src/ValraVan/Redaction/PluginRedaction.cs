/*
 * Replaces marked values in plugin JSON results with tokens. The scanner turns MustRedact and
 * CanRedact properties of a plugin's exported types into rules, and the registry keeps those rules
 * by plugin and free-form patterns by category in concurrent dictionaries. The JSON redactor walks
 * a result and swaps each matching scalar for a random token from the in-memory vault. A token
 * resolves back only under the key of the plugin it was issued to, and rules, patterns and tokens
 * last only as long as the process.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Redaction.Abstractions;

namespace ValraVan.Redaction.Hosting;

/// <summary>Registration of the plugin redaction boundary.</summary>
public static class PluginRedactionServiceCollectionExtensions
{
    /// <summary>
    /// Adds the redaction registry, the in-process token vault, the JSON redactor the plugin host's
    /// result filter applies, and the scanner that turns <see cref="MustRedactAttribute"/> and
    /// <see cref="CanRedactAttribute"/> properties into rules when a plugin loads.
    /// </summary>
    public static IServiceCollection AddPluginRedaction(this IServiceCollection services)
    {
        // TryAdd keeps any implementation registered earlier, so a host can put its own vault or
        // registry in first.
        services.TryAddSingleton<IRedactionRegistry, RedactionRegistry>();
        services.TryAddSingleton<IRedactionVault, InMemoryRedactionVault>();
        services.TryAddSingleton<IJsonRedactor, JsonRedactor>();
        services.TryAddSingleton<IPluginRedactionScanner, AttributeRedactionScanner>();
        return services;
    }
}

/// <summary>Redaction rules per plugin and patterns per category, kept for the life of the process.</summary>
public sealed class RedactionRegistry : IRedactionRegistry
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, RedactionRule>> _rules = new(StringComparer.Ordinal);
    /// <summary>
    /// Grouped by category rather than by plugin, with each pattern carrying its plugin key; the
    /// lists are plain List instances, so every access locks them.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<RedactionPattern>> _patterns = new(StringComparer.Ordinal);

    public void RegisterPattern(string pluginKey, RedactionPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        var list = _patterns.GetOrAdd(pattern.Category, _ => []);
        // The with copy stamps the registering plugin's key on the pattern, so ClearPlugin can
        // find it under any category.
        lock (list) list.Add(pattern with { PluginKey = pluginKey });
    }

    public void RegisterProperty(string pluginKey, string jsonPropertyPath, RedactionKind kind, string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonPropertyPath);
        // Paths compare ignoring case within a plugin; registering the same path again replaces
        // the earlier rule.
        _rules.GetOrAdd(pluginKey, _ => new(StringComparer.OrdinalIgnoreCase))[jsonPropertyPath] =
            new RedactionRule(pluginKey, jsonPropertyPath, kind, category);
    }

    public IReadOnlyList<RedactionPattern> GetPatterns(string category)
    {
        if (!_patterns.TryGetValue(category, out var list)) return [];
        // A copy taken under the lock, so callers can enumerate it while other threads register.
        lock (list) return list.ToList();
    }

    public IReadOnlyList<RedactionRule> GetRulesForPlugin(string pluginKey)
        => _rules.TryGetValue(pluginKey, out var rules) ? rules.Values.ToList() : [];

    public void ClearPlugin(string pluginKey)
    {
        _rules.TryRemove(pluginKey, out _);
        foreach (var list in _patterns.Values)
            lock (list) list.RemoveAll(p => p.PluginKey == pluginKey);
    }
}

/// <summary>
/// Tokens kept in process memory, partitioned per plugin: a value becomes
/// <c>[[redacted:{category}:{id}]]</c> and only that plugin's partition resolves it back.
/// </summary>
public sealed partial class InMemoryRedactionVault : IRedactionVault
{
    private readonly ConcurrentDictionary<(string Plugin, string Token), string> _values = new();

    [GeneratedRegex(@"\[\[redacted:[^:\]]+:[0-9a-f]{32}\]\]")]
    private static partial Regex Token();

    public ValueTask<string> TokenizeAsync(string value, string category, string pluginKey, CancellationToken ct = default)
    {
        // 16 random bytes become 32 lowercase hex digits, the shape the Token regex expects;
        // tokenizing the same value twice gives two different tokens.
        var token = $"[[redacted:{category}:{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}]]";
        _values[(pluginKey, token)] = value;
        return ValueTask.FromResult(token);
    }

    /// <summary>
    /// A token issued to another plugin misses the (plugin, token) key and throws
    /// KeyNotFoundException.
    /// </summary>
    public ValueTask<SensitiveString> ResolveAsync(string token, string pluginKey, CancellationToken ct = default)
        => _values.TryGetValue((pluginKey, token), out var value)
            ? ValueTask.FromResult(SensitiveString.FromString(value))
            : throw new KeyNotFoundException($"Token is not known to plugin '{pluginKey}'.");

    /// <summary>
    /// Checks token shape only, so a token from any plugin, or from a cleared partition, still
    /// counts.
    /// </summary>
    public bool ContainsTokens(string text) => !string.IsNullOrEmpty(text) && Token().IsMatch(text);

    public ValueTask ClearPartitionAsync(string pluginKey, CancellationToken ct = default)
    {
        foreach (var key in _values.Keys.Where(k => k.Plugin == pluginKey)) _values.TryRemove(key, out _);
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Replaces the scalar values a rule's dotted property path names (ignoring case; a path matches
/// the trailing properties of any object chain, through arrays) with vault tokens.
/// </summary>
public sealed class JsonRedactor(IRedactionVault vault) : IJsonRedactor
{
    public JsonDocument Redact(JsonDocument input, string pluginKey, IReadOnlyList<RedactionRule> rules)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Works on a mutable copy parsed from the raw text; the input stays as it was, a new
        // document is returned, and a JSON null input gives null.
        var root = JsonNode.Parse(input.RootElement.GetRawText());
        // Leading $ and dots are stripped before the split, e.g. $.user.email gives the segments
        // user and email.
        var paths = rules.Select(r => (Segments: r.PropertyPath.TrimStart('$', '.').Split('.'), r.Category)).ToList();
        Walk(root, [], pluginKey, paths);
        return JsonDocument.Parse(root?.ToJsonString() ?? "null");
    }

    private void Walk(JsonNode? node, List<string> chain, string pluginKey, List<(string[] Segments, string Category)> paths)
    {
        switch (node)
        {
            case JsonObject obj:
                // ToList takes a snapshot because a match assigns obj[name] inside the loop.
                foreach (var (name, child) in obj.ToList())
                {
                    chain.Add(name);
                    // Arrays add nothing to the chain, so a rule users.email matches the email of
                    // every item in a users array; the first matching rule in list order sets the
                    // category.
                    var rule = paths.FirstOrDefault(p => EndsWith(chain, p.Segments));
                    // Only scalars are replaced: a matching object or array is walked instead, and
                    // a null member, not being a JsonValue, stays null.
                    if (rule.Segments is not null && child is JsonValue value)
                    {
                        // Non-string scalars are stored as their JSON text, e.g. 42 or true, and
                        // come back from the vault as strings.
                        var text = value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
                        obj[name] = vault.TokenizeAsync(text, rule.Category, pluginKey).AsTask().GetAwaiter().GetResult();
                    }
                    else
                    {
                        Walk(child, chain, pluginKey, paths);
                    }

                    chain.RemoveAt(chain.Count - 1);
                }

                break;
            case JsonArray array:
                foreach (var item in array) Walk(item, chain, pluginKey, paths);
                break;
        }
    }

    private static bool EndsWith(List<string> chain, string[] segments)
    {
        if (segments.Length > chain.Count) return false;
        // Compares from the end: the chain customer, contact, email against the segments contact,
        // email checks email, then contact, and matches.
        for (var i = 1; i <= segments.Length; i++)
            if (!string.Equals(chain[^i], segments[^i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}

/// <summary>
/// Reads a plugin assembly's exported types for <see cref="MustRedactAttribute"/> and
/// <see cref="CanRedactAttribute"/> properties; each becomes a rule on the property's camelCase name.
/// </summary>
public sealed class AttributeRedactionScanner : IPluginRedactionScanner
{
    public IReadOnlyList<RedactionRule> Scan(Assembly assembly, string pluginKey)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        Type[] types;
        try
        {
            types = assembly.GetExportedTypes();
        }
        catch (Exception ex) when (ex is ReflectionTypeLoadException or NotSupportedException)
        {
            return [];
        }

        var rules = new List<RedactionRule>();
        foreach (var property in types.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
        {
            // Each rule is a one-segment path, e.g. ApiKey gives apiKey, so it matches that
            // property name at any depth of a result.
            var path = JsonNamingPolicy.CamelCase.ConvertName(property.Name);
            // A property with both attributes yields only the Must rule.
            if (property.GetCustomAttribute<MustRedactAttribute>() is { } must)
                rules.Add(new RedactionRule(pluginKey, path, RedactionKind.Must, must.Category));
            else if (property.GetCustomAttribute<CanRedactAttribute>() is { } can)
                rules.Add(new RedactionRule(pluginKey, path, RedactionKind.Can, can.Category));
        }

        return rules;
    }
}
