using ValraVan.Infrastructure.Standalone;

namespace ValraVan.Hosting.Standalone;

/// <summary>
/// Standalone's own policy over the managed Postgres cluster. The cluster's mechanics — where the binaries are, which uid guards the data directory, how to wait for readiness — belong to the <c>pg_native</c> library; these are the choices <i>this</i> host makes: whether it owns one at all, which account that runs as and where the cluster lives. Bound from the <c>Standalone:Postgres</c> section of <c>appsettings.Standalone.json</c>.
/// </summary>
public sealed class StandalonePostgresOptions
{
    /// <summary>
    /// Whether standalone starts and owns its own postgres cluster. <c>false</c> means an externally-managed server that this host neither initdb's nor starts.
    /// </summary>
    public bool Managed { get; set; }

    /// <summary>
    /// The account that owns the cluster's data directory when <see cref="Managed"/> is on.
    /// </summary>
    public string? RunAsUser { get; set; }

    /// <summary>
    /// Where the installation's root lives; defaults to <c>pg</c> under <see cref="DefaultHome"/>. Split from <see cref="DataDir"/> so the SELinux/AppArmor relabel for a non-standard location is computed against one known tree rather than a handful of sibling paths.
    /// </summary>
    public string BundleRoot { get; set; } = Path.Combine(DefaultHome, "pg");

    /// <summary>
    /// Where the archive's <c>usr/lib/postgresql/&lt;version&gt;/bin</c> lives within <see cref="BundleRoot"/>. Empty — the committed appsettings' value — resolves to the archive's layout at startup instead of failing; see <see cref="ResolveBinDir"/>.
    /// </summary>
    public string BinDir { get; set; } = string.Empty;

    /// <summary>
    /// The <c>bin</c> directory holding the <c>postgres</c> binary under <paramref name="bundleRoot"/>: a flat <c>bin</c> directly under the root when it has one, otherwise the highest numbered version under <c>usr/lib/postgresql</c>, and the flat <c>bin</c> path when neither is found. Empty when no root is given.
    /// </summary>
    public static string ResolveBinDir(string bundleRoot)
    {
        // Without a root there is no path to build, so empty is returned instead of a relative
        // "bin".
        if (string.IsNullOrWhiteSpace(bundleRoot)) return string.Empty;

        var flat = Path.Combine(bundleRoot, "bin");
        // A flat bundle layout takes precedence over the versioned archive layout whenever both
        // exist.
        if (File.Exists(Path.Combine(flat, "postgres"))) return flat;

        var versions = Path.Combine(bundleRoot, "usr", "lib", "postgresql");
        if (Directory.Exists(versions))
        {
            // Version directories are compared as integers so that 17 ranks above 9; names that
            // are not numbers, and versions with no postgres binary, are ignored.
            var newest = Directory.GetDirectories(versions)
                .Select(d => (Dir: d, IsVersion: int.TryParse(Path.GetFileName(d), out var version), Version: version))
                .Where(x => x.IsVersion && File.Exists(Path.Combine(x.Dir, "bin", "postgres")))
                .OrderByDescending(x => x.Version)
                .Select(x => Path.Combine(x.Dir, "bin"))
                .FirstOrDefault();
            if (newest is not null) return newest;
        }

        // Falling back to the flat path lets a later start fail while naming a concrete location,
        // rather than leaving the value empty.
        return flat;
    }

    /// <summary>
    /// The bundled SSL stack's <c>lib</c> directory, reached as <c>{DepsDir}/lib</c> by the <c>$ORIGIN/../deps/lib</c> layout every bundled Postgres binary uses. Empty resolves to the archive's layout, like <see cref="BinDir"/>.
    /// </summary>
    public string DepsDir { get; set; } = string.Empty;

    /// <summary>
    /// The cluster's <c>data</c> directory. For a managed cluster this is where initdb lays the catalog down; for the unmanaged branch it is used read-only to identify which process owns the listening socket.
    /// </summary>
    public string DataDir { get; set; } = Path.Combine(DefaultHome, "pgdata");

    /// <summary>
    /// The unix-socket directory handed to the privileged role, which — unlike the md5 roles on the TCP listener — authenticates as <c>peer</c>.
    /// </summary>
    /// <remarks>
    /// Defaults to the product's private socket directory under the standalone home rather than <c>/tmp</c>, so hosts whose <c>/tmp</c> refuses <c>chown</c> and <c>chmod</c> can still bootstrap the cluster.
    /// </remarks>
    public string SocketDir { get; set; } = Path.Combine(DefaultHome, "run");

    /// <summary>
    /// The standalone home every default path here derives from, as resolved by <see cref="StandaloneHome"/>.
    /// </summary>
    public static string DefaultHome { get; } = StandaloneHome.Path;

    /// <summary>
    /// How long a bootstrap run may take to bring the socket up before being declared failed. initdb on a cold page cache is the slow step; everything else is one round trip.
    /// </summary>
    public int StartupTimeoutSeconds { get; set; } = 60;
}
