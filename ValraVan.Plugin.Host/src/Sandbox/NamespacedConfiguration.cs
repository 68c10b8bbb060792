using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Read-only <see cref="IConfiguration"/> facade that allows a plugin to read its own
/// options (bound via <c>services.AddOptions&lt;T&gt;().BindConfiguration("Plugins:{Id}")</c>)
/// and a handful of explicitly whitelisted global keys, but prevents the plugin from
/// reaching into other plugins' config sections or the wider host configuration tree.
/// </summary>
/// <remarks>
/// <para>
/// <b>Allowed (read):</b>
/// <list type="bullet">
/// <item>Any key starting with <c>{ownedConfigPrefix}</c> — the plugin's own
/// <c>Plugins:{Id}</c> section, typically reached via
/// <c>services.AddOptions&lt;T&gt;().BindConfiguration("Plugins:{Id}")</c>.</item>
/// <item>Explicitly whitelisted global keys (e.g. <c>Tenant:Id</c>,
/// <c>EnvironmentName</c>) — supplied via the <c>allowedGlobalKeys</c> constructor
/// argument per plugin. The whitelist is a closed set: a plugin gets exactly the
/// globals passed in, and nothing else.</item>
/// </list>
/// </para>
/// <para>
/// <b>Denied (silently returns null / empty section):</b>
/// <list type="bullet">
/// <item>Every other plugin's <c>Plugins:{OtherId}</c> section — no credentials, URLs,
/// feature flags, or per-plugin state leak across the plugin boundary.</item>
/// <item>Connection strings, HTTP client secrets, JWT signing keys, and other host-
/// global credentials that may be sibling-bound in <c>IConfiguration</c> — these
/// are NEVER reachable via the whitelist (the whitelist is a closed set declared
/// at plugin-load time; it does not get extended at runtime).</item>
/// <item>Any key not on the whitelist that does not begin with the owned prefix.</item>
/// </list>
/// </para>
/// <para>
/// <b>Write path:</b> this wrapper is strictly read-only. Any attempt to set a value
/// throws <see cref="InvalidOperationException"/>. Plugins that need to persist
/// user-level configuration at runtime must go through
/// <see cref="IPluginServiceProvider"/>'s declared <c>IConfigurationStore</c>
/// (tenant/user-scoped, capability-gated) — never via <c>IConfiguration</c>, which
/// is a host-startup input artifact and has no audit trail for runtime changes.
/// </para>
/// </remarks>
public sealed class NamespacedConfiguration : IConfiguration
{
    /// <summary>
    /// Default whitelist applied when no explicit set of allowed global keys is
    /// supplied. Intentionally tiny: tenant id, tenant display,
    /// and environment name are the three keys most plugins genuinely need as
    /// context (register a tenant-partitioned resource, label a log line, pick a
    /// per-environment default) without touching any host secret.
    /// Keys are case-insensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultAllowedGlobalKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Tenant:Id",
            "Tenant:DisplayName",
            "EnvironmentName",
        };
    private readonly IConfiguration _inner;
    private readonly string _ownedPrefix;
    private readonly HashSet<string> _allowedGlobalKeys;

    /// <summary>
    /// Creates a new instance of <see cref="NamespacedConfiguration"/>.
    /// </summary>
    /// <param name="inner">The full application configuration to wrap. Must not be null.</param>
    /// <param name="ownedConfigPrefix">
    /// The plugin's own configuration prefix, e.g. <c>Plugins:My.Plugin</c>.
    /// Keys starting with this prefix are allowed.
    /// </param>
    /// <param name="allowedGlobalKeys">
    /// Optional additional keys to expose beyond the owned prefix. Defaults to
    /// <see cref="DefaultAllowedGlobalKeys"/>.
    /// </param>
    public NamespacedConfiguration(
        IConfiguration inner,
        string ownedConfigPrefix,
        IReadOnlySet<string>? allowedGlobalKeys = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrEmpty(ownedConfigPrefix);

        // A trailing colon is enforced so "Plugins:Foo" cannot match keys of a plugin named
        // "Plugins:FooBar".
        _ownedPrefix = ownedConfigPrefix.EndsWith(':') ? ownedConfigPrefix : ownedConfigPrefix + ":";
        _inner = inner;
        // A passed-in HashSet is reused as is, keeping its own comparer; any other set is copied
        // into a case-insensitive HashSet.
        _allowedGlobalKeys = (allowedGlobalKeys ?? DefaultAllowedGlobalKeys) is HashSet<string> h
            ? h
            : new HashSet<string>(allowedGlobalKeys ?? DefaultAllowedGlobalKeys, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public string? this[string key]
    {
        get
        {
            // Denied keys return null, the same as a missing key, so a plugin cannot tell a
            // blocked key from an absent one.
            if (!IsAllowed(key))
                return null;
            return _inner[key];
        }
        set => throw new InvalidOperationException(
            "Plugin configuration is read-only. Use IConfigurationStore for runtime saves.");
    }

    /// <inheritdoc />
    public IConfigurationSection GetSection(string key)
    {
        // Always allow the plugin's own section root to resolve — this is what the
        // plugin's BindConfiguration / GetSection(_ownedPrefix.TrimEnd(':')) call uses.
        if (IsAllowedSection(key))
            return _inner.GetSection(key);

        // Returning an empty section keeps the plugin's binding code from throwing when
        // another plugin's section lookup accidentally reaches the host (e.g. a shared
        // configuration helper that enumerates every Plugins:* section).
        return new EmptyConfigurationSection(key);
    }

    /// <inheritdoc />
    public IEnumerable<IConfigurationSection> GetChildren()
    {
        // Only yield children whose path intersects our allowed set.
        // The plugin's own section root must still be exposed so binding works.
        var ownedTopLevel = _ownedPrefix.TrimEnd(':').Split(':')[0];
        // Top-level children are filtered one by one; only the owned plugin section and
        // whitelisted global roots are yielded.
        foreach (var child in _inner.GetChildren())
        {
            if (string.Equals(child.Key, ownedTopLevel, StringComparison.OrdinalIgnoreCase))
            {
                // The host registers every plugin under the same `Plugins:` root, so
                // walking `child.Key == "Plugins"` would otherwise leak every other
                // plugin's section through this enumeration. Yield only the grand-
                // child whose section name exactly matches our owned id — the same
                // isolation contract GetSection already enforces via IsAllowedSection.
                var owned = child.GetChildren().FirstOrDefault(c =>
                    string.Equals($"Plugins:{c.Key}:", _ownedPrefix, StringComparison.OrdinalIgnoreCase));
                if (owned is not null)
                    yield return owned;
                continue;
            }

            // Top-level host-global key, only expose it if it matches an explicit
            // whitelist entry.
            if (_allowedGlobalKeys.Any(k =>
                string.Equals(k, child.Key, StringComparison.OrdinalIgnoreCase)))
            {
                yield return child;
            }
        }
    }

    /// <inheritdoc />
    public IChangeToken GetReloadToken() => _inner.GetReloadToken();

    private bool IsAllowed(string key)
    {
        if (string.IsNullOrEmpty(key))
            return false;
        if (key.StartsWith(_ownedPrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        // Global keys must match a whitelist entry exactly; children of a whitelisted key are not
        // covered.
        return _allowedGlobalKeys.Contains(key);
    }

    private bool IsAllowedSection(string key)
    {
        // Exact owned-prefix match (e.g. Plugins:MyPlugin) for root binding calls.
        var withoutColon = _ownedPrefix.TrimEnd(':');
        // Matches the section root without its colon, which is the form BindConfiguration passes.
        if (string.Equals(key, withoutColon, StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.StartsWith(withoutColon + ":", StringComparison.OrdinalIgnoreCase))
            return true;
        return _allowedGlobalKeys.Contains(key);
    }

    /// <summary>
    /// Minimal empty <see cref="IConfigurationSection"/> implementation used when a
    /// plugin requests a section outside its allowed scope. Returns <c>null</c> for
    /// <see cref="Value"/> and enumerates to nothing, so every downstream binding
    /// operation silently sees no data.
    /// </summary>
    private sealed class EmptyConfigurationSection : IConfigurationSection
    {
        public EmptyConfigurationSection(string path)
        {
            Path = path;
            // Key is the last colon-separated segment of the path, e.g. "Plugins:Other:Url" gives
            // "Url".
            Key = path.Split(':').LastOrDefault() ?? path;
        }

        public string Key { get; }
        public string Path { get; }
        public string? Value
        {
            get => null;
            set => throw new InvalidOperationException("Plugin configuration is read-only.");
        }
        public string? this[string key]
        {
            get => null;
            set => throw new InvalidOperationException("Plugin configuration is read-only.");
        }
        /// <summary>
        /// Child sections are empty too, so walking down from a denied section never reaches real
        /// data.
        /// </summary>
        public IConfigurationSection GetSection(string key) => new EmptyConfigurationSection(Path + ":" + key);
        public IEnumerable<IConfigurationSection> GetChildren() => Array.Empty<IConfigurationSection>();
        public IChangeToken GetReloadToken() => NullChangeToken.Instance;

        /// <summary>
        /// Change token that never fires — used by <see cref="EmptyConfigurationSection"/>
        /// so downstream consumers can still call <c>GetReloadToken()</c> and register
        /// change callbacks without throwing.
        /// </summary>
        private sealed class NullChangeToken : IChangeToken
        {
            public static readonly NullChangeToken Instance = new();
            public bool HasChanged => false;
            public bool ActiveChangeCallbacks => false;
            public IDisposable RegisterChangeCallback(Action<object?> callback, object? state) =>
                NullDisposable.Instance;

            private sealed class NullDisposable : IDisposable
            {
                public static readonly NullDisposable Instance = new();
                public void Dispose() { }
            }
        }
    }
}
