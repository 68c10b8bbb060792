/*
 * Runs a bundled PostgreSQL server as a child process when configuration marks it managed, and
 * makes sure the configured database and the vector extension exist. EnsureStarted first probes
 * the configured TCP port. If a server there proves it owns this instance's data directory, the
 * code adopts it; any other server there aborts startup. Otherwise it prepares the data and socket
 * directories, runs initdb when no cluster exists yet, and launches postgres. It then waits on the
 * Unix socket, sets the app user's password, creates the database, and switches local socket rules
 * from trust to scram-sha-256. initdb, postgres and pg_ctl all start through BuildProcess, which
 * can wrap them in setpriv. _server is set only by StartServer, and a running _server marks a
 * cluster this instance launched, which later steps test before using the socket or touching
 * pg_hba.conf.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace ValraVan.Hosting.Standalone;

public sealed class StandalonePostgresSupervisor : IDisposable
{
    /// <summary>
    /// Probed once, on first use. It is true only when `setpriv --help` starts and its exit code
    /// reads 0 after a wait of up to 3 seconds. Any exception, such as the binary not being found,
    /// yields false.
    /// </summary>
    internal static readonly Lazy<bool> SetprivAvailable = new(() =>
    {
        try
        {
            var psi = new ProcessStartInfo("setpriv", "--help")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var probe = Process.Start(psi);
            probe?.WaitForExit(3000);
            return probe is { HasExited: true, ExitCode: 0 };
        }
        catch
        {
            return false;
        }
    });
    private readonly StandalonePostgresOptions _options;
    private readonly ILogger<StandalonePostgresSupervisor> _logger;
    /// <summary>
    /// Parsed from ConnectionStrings:Postgres and supplies the port, user, password and database
    /// for every connection, as well as initdb's superuser name. A missing connection string gives
    /// an empty builder.
    /// </summary>
    private readonly NpgsqlConnectionStringBuilder _conn;
    private Process? _server;

    /// <summary>
    /// Missing or whitespace-only settings fall back to defaults. BinDir and DepsDir derive from
    /// the effective BundleRoot, so overriding only BundleRoot moves both; for example, BundleRoot
    /// "/opt/pg" gives DepsDir "/opt/pg/deps". Managed defaults to false and StartupTimeoutSeconds
    /// to 60.
    /// </summary>
    public StandalonePostgresSupervisor(IConfiguration configuration, ILogger<StandalonePostgresSupervisor> logger)
    {
        _logger = logger;
        var section = configuration.GetSection("Standalone:Postgres");
        var defaults = new StandalonePostgresOptions();
        var bundleRoot = Trimmed(section["BundleRoot"]) ?? defaults.BundleRoot;
        _options = new StandalonePostgresOptions
        {
            Managed = section.GetValue("Managed", false),
            BundleRoot = bundleRoot,
            BinDir = Trimmed(section["BinDir"]) ?? StandalonePostgresOptions.ResolveBinDir(bundleRoot),
            DepsDir = Trimmed(section["DepsDir"]) ?? Path.Combine(bundleRoot, "deps"),
            DataDir = Trimmed(section["DataDir"]) ?? defaults.DataDir,
            SocketDir = Trimmed(section["SocketDir"]) ?? defaults.SocketDir,
            RunAsUser = Trimmed(section["RunAsUser"]),
            StartupTimeoutSeconds = section.GetValue("StartupTimeoutSeconds", 60)
        };
        var connString = configuration.GetConnectionString("Postgres") ?? string.Empty;
        _conn = new NpgsqlConnectionStringBuilder(connString);
    }

    public bool Enabled => _options.Managed;

    public StandalonePostgresOptions Options => _options;

    private static string? Trimmed(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    public void EnsureStarted()
    {
        if (!Enabled) return;
        // BuildProcess drops privileges only when RunAsUser is set, so running as root without it
        // fails here before any directory or process is touched.
        if (Environment.IsPrivilegedProcess && string.IsNullOrWhiteSpace(_options.RunAsUser))
            throw new InvalidOperationException(
                "Standalone:Postgres:Managed is on and the process is running as root, but Standalone:Postgres:RunAsUser is not set. " +
                "PostgreSQL refuses to run as root \u2014 set RunAsUser to an existing unprivileged account.");
        // The probe succeeds only when some server on the port accepts these credentials over
        // SCRAM. On the adopt path _server stays null, so EnsureDatabaseAndExtension only creates
        // the extension over TCP and HardenLocalAuth is never reached.
        if (TryProbe())
        {
            if (!IsOurCluster(out var reportedDataDir))
                throw new InvalidOperationException(
                    $"Something is already listening on port {_conn.Port} but it is NOT this instance's " +
                    $"PostgreSQL cluster (reported data directory: {reportedDataDir ?? "unknown"}, expected {_options.DataDir}). Refusing to adopt it \u2014 handing an unidentified server the " +
                    "application's data would be worse than failing to start. Stop whatever owns that port, or point Standalone:Postgres at a free one.");
            _logger.LogInformation(
                "Standalone Postgres: a server is already accepting on port {Port} and proved it is ours \u2014 adopting it.",
                _conn.Port);
            EnsureDatabaseAndExtension();
            return;
        }


        PrepareDirectories();
        // initdb writes PG_VERSION, so its presence marks an initialised cluster, and a restart
        // reuses the existing data.
        if (!File.Exists(Path.Combine(_options.DataDir, "PG_VERSION")))
        {
            _logger.LogInformation("Standalone Postgres: initialising a new cluster at {DataDir}", _options.DataDir);
            InitCluster();
        }

        // WaitUntilAccepting must finish before connecting. HardenLocalAuth runs last because the
        // local SCRAM rules it installs check the password that EnsureDatabaseAndExtension has
        // just set.
        StartServer();
        WaitUntilAccepting();
        EnsureDatabaseAndExtension();
        HardenLocalAuth();
        _logger.LogInformation(
            "Standalone Postgres: ready on port {Port} (data {DataDir}) \u2014 app-managed, no external server required.",
            _conn.Port, _options.DataDir);
    }

    private void PrepareDirectories()
    {
        Directory.CreateDirectory(_options.DataDir);
        Directory.CreateDirectory(_options.SocketDir);
        if (!OperatingSystem.IsWindows())
        {
            // Both directories become owner-only (0700). The log text in HardenLocalAuth relies on
            // the socket directory's mode to gate access to the socket.
            File.SetUnixFileMode(_options.DataDir,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            File.SetUnixFileMode(_options.SocketDir,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }

        // When running as root, ownership passes to RunAsUser so the unprivileged server can use
        // both directories.
        if (Environment.IsPrivilegedProcess && !string.IsNullOrWhiteSpace(_options.RunAsUser))
        {
            Chown(_options.DataDir);
            Chown(_options.SocketDir);
        }
    }

    /// <summary>
    /// Runs only for a server this instance launched and which is still running. Nothing is written
    /// or reloaded when no rule changes. Errors are logged, not thrown, so startup continues with
    /// the existing rules.
    /// </summary>
    private void HardenLocalAuth()
    {
        if (_server is null || _server.HasExited) return;
        var hba = Path.Combine(_options.DataDir, "pg_hba.conf");
        if (!File.Exists(hba)) return;
        try
        {
            var lines = File.ReadAllLines(hba);
            if (!TryHardenLocalRules(lines, out var hardened)) return;
            File.WriteAllLines(hba, hardened);
            var psi = BuildProcess(Path.Combine(_options.BinDir, "pg_ctl"), "reload", "-D", _options.DataDir);
            RunToCompletion(psi, "pg_ctl reload", throwOnFailure: false);
            _logger.LogInformation(
                "Standalone Postgres: local socket auth hardened to scram-sha-256 (trust was bootstrap-only).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Standalone Postgres: could not harden local auth in pg_hba.conf; the socket directory is still owner-only, which is what gates access.");
        }
    }

    /// <summary>
    /// Works on a copy and leaves the input untouched. Only uncommented lines whose text starts
    /// with "local" and ends with "trust" are rewritten, and trailing whitespace is dropped from
    /// those lines. Example: "local all all   trust  " becomes "local all all   scram-sha-256".
    /// Returns false when nothing changed.
    /// </summary>
    public static bool TryHardenLocalRules(IReadOnlyList<string> lines, out string[] hardened)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var copy = lines.ToArray();
        var changed = false;
        for (var i = 0; i < copy.Length; i++)
        {
            var original = copy[i];
            var trimmed = original.TrimStart();
            if (trimmed.StartsWith('#') || !trimmed.StartsWith("local", StringComparison.Ordinal)) continue;
            var candidate = original.TrimEnd();
            if (!candidate.EndsWith("trust", StringComparison.Ordinal)) continue;
            copy[i] = candidate[..^"trust".Length] + "scram-sha-256";
            changed = true;
        }

        hardened = copy;
        return changed;
    }

    private void Chown(string path)
    {
        var psi = new ProcessStartInfo("chown")
        {
            UseShellExecute = false
        };
        psi.ArgumentList.Add("-R");
        // RunAsUser is used as both the user and the group name, so chown needs a group of that
        // name to exist.
        psi.ArgumentList.Add(_options.RunAsUser + ":" + _options.RunAsUser);
        psi.ArgumentList.Add(path);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
    }

    /// <summary>
    /// The superuser is the configured username, or "postgres" when none is set. Local socket trust
    /// lets the first connection in before any password exists, while TCP requires SCRAM from the
    /// start. RunToCompletion throws if initdb exits non-zero.
    /// </summary>
    private void InitCluster()
    {
        var initdb = BuildProcess(Path.Combine(_options.BinDir, "initdb"),
            "-D", _options.DataDir,
            "-U", _conn.Username ?? "postgres",
            "--auth-local=trust",
            "--auth-host=scram-sha-256");
        RunToCompletion(initdb, "initdb");
    }

    /// <summary>
    /// Npgsql treats a Host that is a directory path as a Unix socket directory, and the port picks
    /// the socket file inside it.
    /// </summary>
    private string SocketConnection(string database) => new NpgsqlConnectionStringBuilder
    {
        Host = _options.SocketDir,
        Port = _conn.Port,
        Username = _conn.Username,
        Password = _conn.Password,
        Database = database,
        Timeout = 5
    }.ConnectionString;

    private void StartServer()
    {
        var psi = BuildProcess(Path.Combine(_options.BinDir, "postgres"),
            "-D", _options.DataDir,
            "-p", _conn.Port.ToString(CultureInfo.InvariantCulture),
            "-k", _options.SocketDir,
            "-c", "listen_addresses=127.0.0.1");
        _server = Process.Start(psi)
                  ?? throw new InvalidOperationException("Failed to start the standalone Postgres server.");
        // BuildProcess redirects both streams, so they are drained asynchronously and forwarded at
        // Debug level; otherwise unread pipes could fill and stall the server.
        _server.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null) _logger.LogDebug("pg: {Line}", e.Data);
        };
        _server.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) _logger.LogDebug("pg: {Line}", e.Data);
        };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
    }

    private NpgsqlConnection OpenTcp(string database)
    {
        var csb = new NpgsqlConnectionStringBuilder(_conn.ConnectionString) { Database = database };
        var conn = new NpgsqlConnection(csb.ConnectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// SQLSTATE 28P01 and 28000 are authentication failures. They arise when local rules are
    /// already scram-sha-256 from an earlier run and the cluster's password differs from the
    /// configured one. The fallback reopens local trust and reconnects; HardenLocalAuth later in
    /// EnsureStarted closes that window again. If trust cannot be set, the original exception is
    /// rethrown.
    /// </summary>
    private NpgsqlConnection OpenBootstrapSocket(string database)
    {
        try
        {
            var first = new NpgsqlConnection(SocketConnection(database));
            first.Open();
            return first;
        }
        catch (PostgresException ex) when (ex.SqlState is "28P01" or "28000")
        {
            _logger.LogWarning(
                "Standalone Postgres: socket auth rejected ({SqlState}) \u2014 the cluster does not know the stored password. Opening a temporary local-trust window to rotate it.",
                ex.SqlState);
            if (!SetLocalAuth("trust")) throw;
            var reopened = new NpgsqlConnection(SocketConnection(database));
            reopened.Open();
            return reopened;
        }
    }

    /// <summary>
    /// Replaces the last space-separated token of each uncommented "local" line with the given
    /// method. For example, "local all all scram-sha-256" with "trust" becomes "local all all
    /// trust". Lines without an inner space are skipped. It returns true even when nothing needed
    /// changing. After a reload, it pauses 500 ms before the caller reconnects. Any error gives
    /// false.
    /// </summary>
    private bool SetLocalAuth(string method)
    {
        var hba = Path.Combine(_options.DataDir, "pg_hba.conf");
        if (!File.Exists(hba)) return false;
        try
        {
            var lines = File.ReadAllLines(hba);
            var changed = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith('#') || !trimmed.StartsWith("local", StringComparison.Ordinal)) continue;
                var body = lines[i].TrimEnd();
                var sep = body.LastIndexOf(' ');
                if (sep <= 0) continue;
                if (string.Equals(body[(sep + 1)..], method, StringComparison.Ordinal)) continue;
                lines[i] = body[..(sep + 1)] + method;
                changed = true;
            }

            if (!changed) return true;
            File.WriteAllLines(hba, lines);
            RunToCompletion(
                BuildProcess(Path.Combine(_options.BinDir, "pg_ctl"), "reload", "-D", _options.DataDir),
                "pg_ctl reload (" + method + ")", throwOnFailure: false);
            Thread.Sleep(500);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Standalone Postgres: could not set local auth to {Method}.", method);
            return false;
        }
    }

    /// <summary>
    /// Performs two checks. First, where ListeningProcess is supported and names an executable for
    /// the port, that executable's full path must equal BinDir/postgres; otherwise reportedDataDir
    /// carries "process &lt;path&gt;" for the error message. Second, the server's reported
    /// data_directory must equal DataDir. Both paths are made full and stripped of a trailing
    /// separator, so "/srv/pg/" matches "/srv/pg". A connection error or empty answer gives false.
    /// </summary>
    private bool IsOurCluster(out string? reportedDataDir)
    {
        reportedDataDir = null;
        if (ListeningProcess.Supported)
        {
            var exe = ListeningProcess.ResolveExecutable(_conn.Port);
            var expectedExe = Path.GetFullPath(Path.Combine(_options.BinDir, "postgres"));
            if (exe is not null && !string.Equals(Path.GetFullPath(exe), expectedExe, StringComparison.Ordinal))
            {
                reportedDataDir = "process " + exe;
                return false;
            }
        }

        try
        {
            var csb = new NpgsqlConnectionStringBuilder(_conn.ConnectionString)
            {
                Database = "postgres",
                Timeout = 5,
                // The bundled cluster requires SCRAM on TCP (see InitCluster), so any other method
                // the server asks for is refused before the password leaves this process.
                RequireAuth = "ScramSHA256"
            };
            using var conn = new NpgsqlConnection(csb.ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand("SHOW data_directory", conn);
            reportedDataDir = cmd.ExecuteScalar() as string;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Standalone Postgres: identity check failed for the server already on port {Port}.",
                _conn.Port);
            return false;
        }

        if (string.IsNullOrWhiteSpace(reportedDataDir)) return false;

        var ours = Path.GetFullPath(_options.DataDir).TrimEnd(Path.DirectorySeparatorChar);
        var theirs = Path.GetFullPath(reportedDataDir).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(ours, theirs, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any failure, including refused or rejected authentication, counts as no server, and
    /// EnsureStarted then goes on to start its own server on that port.
    /// </summary>
    private bool TryProbe()
    {
        try
        {
            var csb = new NpgsqlConnectionStringBuilder(_conn.ConnectionString)
            {
                Database = "postgres",
                Timeout = 2,
                // The probe runs before the identity check, so it too refuses any method but SCRAM.
                RequireAuth = "ScramSHA256"
            };
            using var conn = new NpgsqlConnection(csb.ConnectionString);
            conn.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Polls the socket every 500 ms until the deadline, so a 60-second timeout allows roughly 120
    /// attempts. An authentication rejection still proves the server is answering, so it counts as
    /// ready. If the server process exits, this throws at once with its exit code. On timeout, the
    /// last connection error becomes the inner exception.
    /// </summary>
    private void WaitUntilAccepting()
    {
        var deadline = DateTime.UtcNow.AddSeconds(_options.StartupTimeoutSeconds);
        var socketConnection = SocketConnection(database: "postgres");
        Exception? last = null;
        while (DateTime.UtcNow < deadline)
        {
            if (_server is { HasExited: true })
                throw new InvalidOperationException(
                    $"Standalone Postgres exited during startup (code {_server.ExitCode}).");
            try
            {
                using var conn = new NpgsqlConnection(socketConnection);
                conn.Open();
                return;
            }
            catch (PostgresException ex) when (ex.SqlState is "28P01" or "28000")
            {
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                Thread.Sleep(500);
            }
        }

        throw new TimeoutException(
            $"Standalone Postgres did not accept connections within {_options.StartupTimeoutSeconds}s.", last);
    }

    /// <summary>
    /// freshCluster is true only for a server this instance launched. In that case it connects over
    /// the socket to set the user's password from configuration, so later SCRAM logins succeed. It
    /// also creates the database if pg_database lacks it. Identifiers double embedded double
    /// quotes, so my"db becomes "my""db", and the password doubles single quotes. The extension is
    /// then created in the app database, over TCP when the server was adopted.
    /// </summary>
    private void EnsureDatabaseAndExtension()
    {
        var database = _conn.Database
                       ?? throw new InvalidOperationException("ConnectionStrings:Postgres has no Database.");

        var freshCluster = _server is { HasExited: false };
        if (freshCluster)
        {
            using var bootstrap = OpenBootstrapSocket("postgres");
            var user = (_conn.Username ?? "postgres").Replace("\"", "\"\"");
            var password = (_conn.Password ?? string.Empty).Replace("'", "''");
            using (var alter = new NpgsqlCommand($"ALTER USER \"{user}\" PASSWORD '{password}'", bootstrap))
                alter.ExecuteNonQuery();

            using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", bootstrap);
            exists.Parameters.AddWithValue("n", database);
            if (exists.ExecuteScalar() is null)
            {
                using var create = new NpgsqlCommand("CREATE DATABASE \"" + database.Replace("\"", "\"\"") + "\"",
                    bootstrap);
                create.ExecuteNonQuery();
                _logger.LogInformation("Standalone Postgres: created database {Database}", database);
            }
        }

        using var conn = freshCluster ? OpenBootstrapSocket(database) : OpenTcp(database);
        using var cmd = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS vector", conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Does nothing unless this instance launched a server that is still running. pg_ctl stops it
    /// in fast mode and waits. If the process is still alive after 15 more seconds, it and its
    /// children are killed. Any exception also leads to a kill, whose own failure is ignored.
    /// </summary>
    public void Stop()
    {
        if (_server is null || _server.HasExited) return;
        try
        {
            var psi = BuildProcess(Path.Combine(_options.BinDir, "pg_ctl"),
                "stop", "-D", _options.DataDir, "-m", "fast", "-w");
            RunToCompletion(psi, "pg_ctl stop", throwOnFailure: false);
            if (!_server.WaitForExit(15000)) _server.Kill(true);
            _logger.LogInformation("Standalone Postgres: stopped cleanly.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Standalone Postgres: graceful stop failed; killing the server process.");
            try
            {
                _server.Kill(true);
            }
            catch
            {
                /* already gone */
            }
        }
    }

    /// <summary>
    /// When setpriv is available and either privileges must drop or the OS is not Windows, the
    /// command becomes setpriv, optional --reuid/--regid/--clear-groups, then env,
    /// LD_LIBRARY_PATH=&lt;DepsDir&gt;, the executable and its arguments. --pdeathsig=TERM signals
    /// the child if this process dies. For example, root with RunAsUser "pg" runs "setpriv
    /// --pdeathsig=TERM --reuid=pg --regid=pg --clear-groups env LD_LIBRARY_PATH=&lt;DepsDir&gt;
    /// &lt;BinDir&gt;/pg_ctl reload -D &lt;DataDir&gt;". Otherwise the executable runs directly
    /// with LD_LIBRARY_PATH set in its environment.
    /// </summary>
    private ProcessStartInfo BuildProcess(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var dropPrivileges = Environment.IsPrivilegedProcess && !string.IsNullOrWhiteSpace(_options.RunAsUser);
        if (SetprivAvailable.Value && (dropPrivileges || !OperatingSystem.IsWindows()))
        {
            psi.FileName = "setpriv";
            psi.ArgumentList.Add("--pdeathsig=TERM");
            if (dropPrivileges)
            {
                psi.ArgumentList.Add("--reuid=" + _options.RunAsUser);
                psi.ArgumentList.Add("--regid=" + _options.RunAsUser);
                psi.ArgumentList.Add("--clear-groups");
            }

            psi.ArgumentList.Add("env");
            if (!string.IsNullOrWhiteSpace(_options.DepsDir))
                psi.ArgumentList.Add("LD_LIBRARY_PATH=" + _options.DepsDir);
            psi.ArgumentList.Add(exe);
        }
        else
        {
            psi.FileName = exe;
            if (!string.IsNullOrWhiteSpace(_options.DepsDir))
                psi.Environment["LD_LIBRARY_PATH"] = _options.DepsDir;
        }

        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>
    /// Reads all of stdout, then stderr, then waits for exit. A non-zero exit logs stderr and
    /// throws unless throwOnFailure is false. Successful stdout is logged at Debug.
    /// </summary>
    private void RunToCompletion(ProcessStartInfo psi, string what, bool throwOnFailure = true)
    {
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + what + ".");
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            _logger.LogWarning("Standalone Postgres: {What} exited {Code}. {Err}", what, p.ExitCode, stderr.Trim());
            if (throwOnFailure) throw new InvalidOperationException($"{what} failed (exit {p.ExitCode}): {stderr.Trim()}");
        }
        else if (!string.IsNullOrWhiteSpace(stdout))
        {
            _logger.LogDebug("Standalone Postgres: {What} \u2014 {Out}", what, stdout.Trim());
        }
    }

    /// <summary>
    /// Stop is a no-op for an adopted server, so only a launched server is stopped before its
    /// handle is disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _server?.Dispose();
    }
}
