namespace ValraVan.Plugin.Abstractions;

// <summary>
// Outcome key helper. The join is a flat colon-separated lower-cased key
// with no domain rules attached.
// </summary>
public static class PluginOutcomeKey
{
    // Conventional sentinel for plugin-wide driver operations
    // (heartbeats, connect, teardown).
    public const string DriverOperation = "driver";

    //<summary>Build the canonical key for a plugin/operation pair. Both halves are tool-name-sanitised so a key produced from a user-typed name matches the sanitised registry entry; the join is lowercased for case-insensitive lookup.</summary>
    public static string For(string pluginName, string operation)
    {
        // Each half is sanitised separately before the join, so a colon can only enter the key as
        // the separator if the sanitiser strips colons, which is not shown here.
        string p = ValraVan.Plugin.Abstractions.Manifest.PluginToolNameSanitizer.Sanitize(pluginName);
        string o = ValraVan.Plugin.Abstractions.Manifest.PluginToolNameSanitizer.Sanitize(operation);
        // Lowercasing happens after sanitising, so "Foo" and "foo" produce the same key.
        return (p + ":" + o).ToLowerInvariant();
    }
}

//<summary>
// No-op implementation used when no outcome sink is wired. Lets plugin
// code unconditionally call a sink without null-checks; consumers
// that haven't replaced the null sink get zero observability but no
// crashes either.
// </summary>
public sealed class NullPluginOutcomeSink : IPluginOutcomeSink
{
    /// <summary>
    /// A single shared instance is enough because the class holds no state.
    /// </summary>
    public static NullPluginOutcomeSink Instance { get; } = new();

    /// <summary>
    /// The private constructor forces callers to use Instance.
    /// </summary>
    NullPluginOutcomeSink() { }

    /// <summary>
    /// This discards every outcome without inspecting it, including null.
    /// </summary>
    public void Record(PluginInvocationOutcome outcome) { }
}
