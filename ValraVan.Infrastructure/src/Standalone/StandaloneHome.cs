namespace ValraVan.Infrastructure.Standalone;

/// <summary>
/// Resolves the on-disk layout root for standalone mode — the local AGENT home.
/// Override via the <see cref="OverrideVariable"/> env var (tests, sandboxes, temp installs); default
/// <c>$HOME/.valravan</c>. Centralised so config, models and projects all
/// agree on one root instead of each re-deriving it.
/// </summary>
public static class StandaloneHome
{
    /// <summary>
    /// Environment variable overriding the standalone local AGENT home root (tests, sandboxes,
    /// temp installs).
    /// </summary>
    public const string OverrideVariable = "VALRAVAN_HOME";

    /// <summary>
    /// Absolute path of the local AGENT home root: <c>VALRAVAN_HOME</c> if set,
    /// else <c>$HOME/.valravan</c> (resolved via the user profile folder).
    /// </summary>
    public static string Path { get; }

    /// <summary>
    /// Read once per process: changing the environment variable after first access has no effect.
    /// </summary>
    static StandaloneHome()
    {
        var overridden = Environment.GetEnvironmentVariable(OverrideVariable);
        // An empty variable counts as unset. A relative override is resolved against the current
        // working directory at that moment.
        Path = !string.IsNullOrEmpty(overridden)
            ? System.IO.Path.GetFullPath(overridden)
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".valravan");
    }

    /// <summary>Create the root directory if missing and return its path.</summary>
    public static string Ensure()
    {
        var root = Path;
        // CreateDirectory does nothing when the folder already exists, so Ensure can be called
        // repeatedly.
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>Absolute path of a sub-path under the root, e.g. <c>For("projects", name)</c>.</summary>
    public static string For(params string[] segments) =>
        System.IO.Path.Combine([Path, .. segments]);
}
