using System.Globalization;

namespace ValraVan.Hosting.Standalone;

/// <summary>
/// The process that already owns a TCP port — found without spawning a subprocess.
/// </summary>
/// <remarks>
/// <para>
/// Linux exposes the listening sockets of every process under <c>/proc/net/tcp</c>; the owner is recovered by matching a listener's inode against the <c>socket:[inode]</c> links in each process's <c>/proc/&lt;pid&gt;/fd</c>. Both tables are plain text, so the only privilege needed is read access to other processes' descriptor links — which an unprivileged caller has for its own user's processes and not for a system daemon's. Every unreadable entry is skipped rather than treated as an error: "this process did not own that port" is the normal answer on a machine running several unrelated postgres clusters.
/// </para>
/// <para>
/// No subprocess is spawned: shelling out to <c>ss</c> and parsing its output would be a quiet dependency on a host binary the problem does not need. The owning process's executable path is recovered through the same kernel interface — <c>/proc/&lt;pid&gt;/exe</c>.
/// </para>
/// <para>
/// This is still a best-effort answer, and <see cref="ResolveExecutable"/> is a suggestion. On a hardened host, reading <c>/proc/&lt;pid&gt;/exe</c> links of a process owned by another user fails, and on some kernels even same-user reads are restricted; the caller names the path explicitly whenever it can.
/// </para>
/// </remarks>
public static class ListeningProcess
{
    /// <summary>
    /// Whether this platform exposes the table this class reads. Checked in code rather than asserted in a build guard: the seam is meaningful only on Linux, but the package has to compile everywhere the rest of the developer profile does.
    /// </summary>
    public static bool Supported => OperatingSystem.IsLinux() && Directory.Exists("/proc/net");

    /// <summary>
    /// The absolute path of the executable serving a TCP listener on <paramref name="port"/> — the binary a newly-started instance on another port should reuse instead of searching the filesystem for its own copy.
    /// </summary>
    /// <remarks>
    /// <c>null</c> when nothing is listening, the owning process cannot be read, or the kernel withholds <c>/proc/&lt;pid&gt;/exe</c> (which it does for a process the caller does not own on hardened hosts, and for a process that has already gone).
    /// </remarks>
    public static string? ResolveExecutable(int port)
    {
        // Off Linux, or where /proc/net is absent, the answer is always "no answer" rather than an
        // exception, so callers need no platform check of their own.
        if (!Supported) return null;

        try
        {
            var inodes = ListeningSocketInodes(port);
            // No listener on the port means no process can own it, so the scan of every /proc
            // entry is skipped entirely.
            if (inodes.Count == 0) return null;

            foreach (var entry in Directory.EnumerateDirectories("/proc"))
            {
                var name = Path.GetFileName(entry);
                // Only numeric directory names are processes; /proc also holds entries such as net
                // and self, which must not be read as pids.
                if (!int.TryParse(name, out _)) continue; // not a pid directory

                string[] descriptors;
                try { descriptors = Directory.GetFiles(Path.Combine(entry, "fd")); }
                catch { continue; } // process gone, or not ours to read

                foreach (var descriptor in descriptors)
                {
                    string? target;
                    // The immediate link target is wanted, not its final resolution: a socket
                    // descriptor points at the pseudo-name socket:[inode], which resolves to no
                    // real file.
                    try { target = File.ResolveLinkTarget(descriptor, returnFinalTarget: false)?.Name; }
                    catch { continue; }

                    if (target is null || !target.StartsWith("socket:[", StringComparison.Ordinal)) continue;

                    // The prefix "socket:[" is eight characters, so the slice leaves the inode
                    // digits followed by the closing bracket; for example "socket:[41523]" gives
                    // "41523".
                    var inode = target[8..].TrimEnd(']');
                    // The first descriptor matching any listening inode wins; on a port shared
                    // through both tcp and tcp6, either inode names the same owner.
                    if (!inodes.Contains(inode)) continue;

                    // Found the owner's process — read its executable path. The kernel refuses this on a process it will not show our uid, and the caller falls back to the filesystem search.
                    try { return File.ResolveLinkTarget(Path.Combine(entry, "exe"), returnFinalTarget: true)?.FullName; }
                    catch { return null; }
                }
            }
        }
        catch
        {
            // A truncated /proc/net while sockets churned is a transient read failure, not a verdict. Falling through to "no answer" sends the caller to its filesystem search, which is the designed second branch.
        }
        return null;
    }

    /// <summary>
    /// The inodes of the sockets listening on <paramref name="port"/>, which is the most the kernel will say without the process believing it is allowed to see more.
    /// Both <c>tcp</c> and <c>tcp6</c> are read because a listener on a wildcard in this pair may be bound to either family only.
    /// </summary>
    private static HashSet<string> ListeningSocketInodes(int port)
    {
        var inodes = new HashSet<string>(StringComparer.Ordinal);
        // /proc/net/tcp writes ports as four uppercase hex digits, so 5432 becomes "1538" and 80
        // becomes "0050"; the padding is what lets this compare as a whole string.
        var hex = port.ToString("X4", CultureInfo.InvariantCulture);

        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            // Each row reads `sl local remote st ... inode`: the local address is field 1, the state is field 3 and the inode is field 9.
            // Skipping the header is cosmetic: a header row carries `st` in the state column and never matches the listen state.
            foreach (var fields in File.ReadLines(table).Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                // Rows too short to carry the inode field are skipped rather than indexed, which
                // would throw and abandon the whole lookup.
                if (fields.Length < 10) continue;
                if (!fields[3].Equals("0A", StringComparison.OrdinalIgnoreCase)) continue; // 0A = TCP_LISTEN

                // The local address is `hex-ip:hex-port`; the colon is the only separator and the IP half can itself be hex.
                var local = fields[1]; var colon = local.LastIndexOf(':');
                // LastIndexOf keeps the split correct for tcp6 rows, whose address half is 32 hex
                // digits; the port is always the text after the final colon.
                if (colon < 0 || !local[(colon + 1)..].Equals(hex, StringComparison.OrdinalIgnoreCase)) continue;

                // The inode is kept as text because it is only ever compared against the text of a
                // descriptor link.
                inodes.Add(fields[9]);
            }
        }

        return inodes;
    }
}
